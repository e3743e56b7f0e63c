/*
 * Stores and queries reservations and their table links in PostgreSQL through Dapper. Every
 * statement runs on the unit of work's connection and transaction, and almost all of them filter
 * by the current tenant. Writes that change a reservation row (insert, update, bulk completion,
 * PII erasure) add an outbox entry holding the serialized row, but changes to table links alone do
 * not. LockForUpdateAsync and LockTableSlotsAsync take locks that last until the transaction ends.
 * A later overlap check with ListHoldingSlotsAsync in the same transaction therefore cannot race
 * another transaction that takes the same locks. Read models come back as ReservationRow objects
 * with their table lists attached in one batched query.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reservations;
using Pellenex.Domain.Reservations;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ReservationRepository : DapperRepositoryBase<Reservation>, IReservationRepository
{
    /// <summary>
    /// Supplies the audit timestamps for inserts and updates and the shared "now" used when
    /// completing seated reservations.
    /// </summary>
    private readonly IClock _clock;

    private const string RowColumns = """
        r.id, r.branch_id, r.party_size, r.starts_at_utc, r.duration_minutes, r.customer_name, r.customer_phone,
        r.note, r.status, r.visit_id, r.conflict_acknowledged_by, r.conflict_acknowledged_at_utc, r.closed_at_utc,
        r.pii_erased_at_utc, r.created_at_utc, r.row_version
        """;

    public ReservationRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _clock = clock;
    }

    /// <summary>
    /// Also used as the entity name on every outbox entry written here.
    /// </summary>
    protected override string TableName => "reservations";

    /// <summary>Genel <see cref="DapperRepositoryBase{TEntity}.InsertAsync"/> yolu (masasız kayıt). Masalı ekleme için <see cref="InsertAsync(Reservation, IReadOnlyList{Guid}, CancellationToken)"/>.</summary>
    public override Task InsertAsync(Reservation entity, CancellationToken ct = default)
        => InsertAsync(entity, Array.Empty<Guid>(), ct);

    /// <summary>Rezervasyon satırını ve ilk masa bağlarını aynı ekleme yolunda oluşturur (tek outbox kaydı).</summary>
    public async Task InsertAsync(Reservation reservation, IReadOnlyList<Guid> tableIds, CancellationToken ct = default)
    {
        // Must run before Parameters is built, so the generated id, tenant and timestamps are part
        // of the inserted values.
        FillAuditOnInsert(reservation);

        const string sql = """
            INSERT INTO reservations
              (id, tenant_id, branch_id, party_size, starts_at_utc, duration_minutes, customer_name, customer_phone, note,
               status, visit_id, conflict_acknowledged_by, conflict_acknowledged_at_utc, closed_at_utc, pii_erased_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @PartySize, @StartsAtUtc, @DurationMinutes, @CustomerName, @CustomerPhone, @Note,
               @Status, @VisitId, @ConflictAcknowledgedBy, @ConflictAcknowledgedAtUtc, @ClosedAtUtc, @PiiErasedAtUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
            RETURNING row_version;
            """;

        // The RowVersion of 0 set by FillAuditOnInsert is only a placeholder; it is replaced by
        // whatever row_version the database returns for the new row.
        reservation.RowVersion = await Uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, Parameters(reservation), Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Table links are written after the reservation row because they reference its id. The
        // outbox entry comes last so its payload carries the returned row_version.
        await InsertTablesAsync(reservation.Id, tableIds, ct).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, reservation.Id, "insert", OutboxJson.Serialize(reservation), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Reservation entity, CancellationToken ct = default)
    {
        // The tenant is overwritten from the context, so the WHERE clause can only match a row of
        // the current tenant, whatever the entity held before.
        entity.TenantId = Tenant.TenantId;
        entity.UpdatedAtUtc = _clock.UtcNow;

        const string sql = """
            UPDATE reservations SET
              party_size = @PartySize,
              starts_at_utc = @StartsAtUtc,
              duration_minutes = @DurationMinutes,
              customer_name = @CustomerName,
              customer_phone = @CustomerPhone,
              note = @Note,
              status = @Status,
              visit_id = @VisitId,
              conflict_acknowledged_by = @ConflictAcknowledgedBy,
              conflict_acknowledged_at_utc = @ConflictAcknowledgedAtUtc,
              closed_at_utc = @ClosedAtUtc,
              pii_erased_at_utc = @PiiErasedAtUtc,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
            RETURNING row_version;
            """;

        // QuerySingleAsync throws when the UPDATE matches no row (unknown id, another tenant or
        // soft-deleted). In that case the outbox entry below is not written.
        entity.RowVersion = await Uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, Parameters(entity), Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>Rezervasyonun masa atamalarını değiştirir; outbox'a yansımaz.</summary>
    public async Task ReplaceTablesAsync(Guid reservationId, IReadOnlyList<Guid> tableIds, CancellationToken ct = default)
    {
        // This is a full replacement: every existing link is deleted first. An empty tableIds list
        // leaves the reservation with no tables.
        const string delete = "DELETE FROM reservation_tables WHERE reservation_id = @Id AND tenant_id = @TenantId;";

        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(delete, new { Id = reservationId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        await InsertTablesAsync(reservationId, tableIds, ct).ConfigureAwait(false);
    }

    /// <summary>Satırı kilitleyerek okur; oturt/iptal/güncelle yarışlarına karşı dönüşüm öncesi kilit.</summary>
    public async Task<Reservation?> LockForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        // FOR UPDATE holds the row lock until the surrounding transaction commits or rolls back.
        // The result is null when the row is missing, soft-deleted or belongs to another tenant.
        const string sql = "SELECT * FROM reservations WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;";

        return await Uow.Connection.QuerySingleOrDefaultAsync<Reservation>(
            new CommandDefinition(sql, new { Id = id, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>> ListTableIdsAsync(Guid reservationId, CancellationToken ct = default)
    {
        // The inner join drops links whose table row no longer exists. Ordering by code and then
        // id gives a stable order when codes repeat.
        const string sql = """
            SELECT rt.table_id FROM reservation_tables rt
            JOIN tables t ON t.id = rt.table_id
            WHERE rt.reservation_id = @Id AND rt.tenant_id = @TenantId
            ORDER BY t.code, rt.table_id;
            """;

        var ids = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { Id = reservationId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        return ids.AsList();
    }

    /// <summary>Aynı masalara yazma yarışına karşı, masa kimliği başına danışmanlı kilit.</summary>
    public async Task LockTableSlotsAsync(IReadOnlyCollection<Guid> tableIds, CancellationToken ct = default)
    {
        // Distinct and sorted, so two transactions locking overlapping sets acquire the locks in
        // the same order instead of waiting on each other crosswise.
        foreach (var tableId in tableIds.Distinct().OrderBy(g => g))
        {
            // hashtext turns the 32-digit hex key into a 32-bit lock id that is released at
            // transaction end. Two different tables can hash to the same id, which only makes them
            // share a lock.
            const string sql = "SELECT pg_advisory_xact_lock(hashtext('reservation_table:' || @Key));";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new { Key = tableId.ToString("N") }, Uow.Transaction, cancellationToken: ct))
                .ConfigureAwait(false);
        }
    }

    /// <summary>Verilen aralıkta, aynı masaları tutan aktif rezervasyonlar (yarım açık aralık, bitişik tolere edilir).</summary>
    public async Task<IReadOnlyList<ReservationTableSlot>> ListHoldingSlotsAsync(
        IReadOnlyCollection<Guid> tableIds, DateTime fromUtc, DateTime toUtc, Guid? excludeId, CancellationToken ct = default)
    {
        // With no tables there is nothing to overlap, so the query is skipped.
        if (tableIds.Count == 0)
        {
            return Array.Empty<ReservationTableSlot>();
        }

        // The overlap test is start < toUtc and start + duration > fromUtc. For example, a booking
        // at 19:00 for 90 minutes ends at 20:30. Against a 20:30–22:00 request, 20:30 > 20:30 is
        // false, so back-to-back bookings are not reported. A reservation holding two of the
        // requested tables returns two rows.
        const string sql = """
            SELECT r.id AS reservation_id, rt.table_id, t.code AS table_code, r.starts_at_utc, r.duration_minutes,
                   r.customer_name, r.status
            FROM reservation_tables rt
            JOIN reservations r ON r.id = rt.reservation_id
            LEFT JOIN tables t ON t.id = rt.table_id
            WHERE rt.table_id = ANY(@TableIds)
              AND r.tenant_id = @TenantId AND r.is_deleted = false
              AND r.status IN ('Booked', 'Seated')
              AND r.id <> @ExcludeId
              AND r.starts_at_utc < @ToUtc
              AND r.starts_at_utc + make_interval(mins => r.duration_minutes) > @FromUtc
            ORDER BY r.starts_at_utc, t.code;
            """;

        var slots = await Uow.Connection.QueryAsync<ReservationTableSlot>(
            new CommandDefinition(sql,
                new { TableIds = tableIds.ToArray(), Tenant.TenantId, ExcludeId = excludeId ?? Guid.Empty, FromUtc = fromUtc, ToUtc = toUtc },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return slots.AsList();
    }

    public async Task<ReservationRow?> GetRowAsync(Guid id, CancellationToken ct = default)
    {
        // Reads the projection row without tables; AttachTablesAsync fills them in before
        // returning.
        const string sql = """
            SELECT r.id, r.branch_id, r.party_size, r.starts_at_utc, r.duration_minutes, r.customer_name, r.customer_phone,
            r.note, r.status, r.visit_id, r.conflict_acknowledged_by, r.conflict_acknowledged_at_utc, r.closed_at_utc,
            r.pii_erased_at_utc, r.created_at_utc, r.row_version FROM reservations r WHERE r.id = @Id AND r.tenant_id = @TenantId AND r.is_deleted = false;
            """;

        var row = await Uow.Connection.QuerySingleOrDefaultAsync<ReservationRow>(
            new CommandDefinition(sql, new { Id = id, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        if (row is null)
        {
            return null;
        }

        await AttachTablesAsync([row], ct).ConfigureAwait(false);
        return row;
    }

    public async Task<IReadOnlyList<ReservationRow>> ListRowsAsync(Guid branchId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // The window applies to start time only and is half-open, [fromUtc, toUtc). A reservation
        // that began before fromUtc but is still running is not listed.
        const string sql = """
            SELECT r.id, r.branch_id, r.party_size, r.starts_at_utc, r.duration_minutes, r.customer_name, r.customer_phone,
            r.note, r.status, r.visit_id, r.conflict_acknowledged_by, r.conflict_acknowledged_at_utc, r.closed_at_utc,
            r.pii_erased_at_utc, r.created_at_utc, r.row_version FROM reservations r
            WHERE r.tenant_id = @TenantId AND r.branch_id = @BranchId AND r.is_deleted = false
              AND r.starts_at_utc >= @FromUtc AND r.starts_at_utc < @ToUtc
            ORDER BY r.starts_at_utc, r.created_at_utc;
            """;

        var rows = (await Uow.Connection.QueryAsync<ReservationRow>(
            new CommandDefinition(sql,
                new { Tenant.TenantId, BranchId = branchId, FromUtc = fromUtc, ToUtc = toUtc },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // One extra query loads tables for the whole page rather than one query per row.
        await AttachTablesAsync(rows, ct).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Oturtulmuş fakat ziyareti kapanmış rezervasyonları tamamlar (tek SQL). Her biri için update
    /// outbox kaydı atar; payload son haliyle (Completed/kapanış) JSON'lanır; artık oturmuş sayılmaz.
    /// </summary>
    public async Task<int> CompleteSeatedWithClosedVisitsAsync(CancellationToken ct = default)
    {
        // Joins each seated reservation to its visit. A closed visit with no closed_at_utc falls
        // back to the current time. RETURNING r.* hands back the updated rows for the outbox
        // payloads.
        const string sql = """
            UPDATE reservations r SET
              status = 'Completed',
              closed_at_utc = COALESCE(v.closed_at_utc, @Now),
              updated_at_utc = @Now
            FROM table_visits v
            WHERE r.visit_id = v.id AND r.status = 'Seated' AND v.status = 'Closed'
              AND r.tenant_id = @TenantId AND r.is_deleted = false
            RETURNING r.*;
            """;

        // The clock is read once, so every reservation completed in this call shares the same
        // timestamp.
        var completed = (await Uow.Connection.QueryAsync<Reservation>(
            new CommandDefinition(sql, new { Now = _clock.UtcNow, Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false)).AsList();

        foreach (var reservation in completed)
        {
            await Outbox.EnqueueAsync(TableName, reservation.Id, "update", OutboxJson.Serialize(reservation), ct).ConfigureAwait(false);
        }

        // The count is of rows actually changed. Rerunning finds nothing, because completed rows
        // are no longer Seated.
        return completed.Count;
    }

    /// <summary>Başlangıç zamanı verilen andan önce olan ve hâlâ Booked durumundaki rezervasyonların kimlikleri.</summary>
    public async Task<IReadOnlyList<Guid>> ListNoShowDueAsync(DateTime startedBeforeUtc, int limit, CancellationToken ct = default)
    {
        // Oldest first and capped by limit, so a caller can work through overdue bookings in
        // batches.
        const string sql = """
            SELECT id FROM reservations
            WHERE tenant_id = @TenantId AND is_deleted = false AND status = 'Booked' AND starts_at_utc < @StartedBefore
            ORDER BY starts_at_utc
            LIMIT @Limit;
            """;

        var ids = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { Tenant.TenantId, StartedBefore = startedBeforeUtc, Limit = limit },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return ids.AsList();
    }

    /// <summary>PII temizleme için aday kimlikler: terminal+kapanmış ve bekleme süresini aşmış.</summary>
    public async Task<IReadOnlyList<Guid>> ListPiiExpiredAsync(DateTime cutoffUtc, int limit, CancellationToken ct = default)
    {
        // The cutoff is inclusive. Rows already erased drop out through the pii_erased_at_utc
        // filter, so repeated batches move forward instead of returning the same ids.
        const string sql = """
            SELECT id FROM reservations
            WHERE tenant_id = @TenantId AND is_deleted = false AND pii_erased_at_utc IS NULL
              AND status IN ('Cancelled', 'NoShow', 'Completed')
              AND closed_at_utc IS NOT NULL AND closed_at_utc <= @CutoffUtc
            ORDER BY closed_at_utc
            LIMIT @Limit;
            """;

        var ids = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { Tenant.TenantId, CutoffUtc = cutoffUtc, Limit = limit },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return ids.AsList();
    }

    /// <summary>Tek kaydı kilitleyerek PII'sız hale getirir; zaten temizlenmiş ya da bulunamayan kayıtta false döner.</summary>
    public async Task<bool> ErasePiiAsync(Guid id, DateTime nowUtc, Guid? actorUserId, CancellationToken ct = default)
    {
        // The row lock, together with the pii_erased_at_utc filter, means two concurrent erasures
        // of one row cannot both write: the second waits, then finds nothing.
        const string select = """
            SELECT id, customer_name FROM reservations
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false AND pii_erased_at_utc IS NULL
            FOR UPDATE;
            """;

        var row = await Uow.Connection.QuerySingleOrDefaultAsync<(Guid Id, string? Name)>(
            new CommandDefinition(select, new { Id = id, Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        // An empty id covers two cases: a missing row and a row already erased. Both return
        // false without writing or enqueueing. A NULL customer_name is still erased.
        if (row.Id == Guid.Empty)
        {
            return false;
        }

        // The phone number and note are cleared outright. The name is replaced with the value
        // derived from the old name. updated_by keeps its previous value when no actor is given.
        const string update = """
            UPDATE reservations SET
              customer_phone = NULL,
              note = NULL,
              customer_name = @Name,
              pii_erased_at_utc = @Now,
              updated_at_utc = @Now,
              updated_by = COALESCE(@ActorUserId, updated_by)
            WHERE id = @Id AND tenant_id = @TenantId
            RETURNING *;
            """;

        // The full updated row is returned so the outbox payload reflects the erased state.
        var reservation = await Uow.Connection.QuerySingleAsync<Reservation>(
            new CommandDefinition(update, new { Id = id, Tenant.TenantId, Name = ReservationPii.ErasedName(row.Name), Now = nowUtc, ActorUserId = actorUserId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, id, "update", OutboxJson.Serialize(reservation), ct).ConfigureAwait(false);
        return true;
    }

    private async Task InsertTablesAsync(Guid reservationId, IReadOnlyList<Guid> tableIds, CancellationToken ct)
    {
        // A link that would violate a constraint, such as a duplicate, is skipped without error
        // instead of failing the transaction.
        const string sql = """
            INSERT INTO reservation_tables (reservation_id, table_id, tenant_id)
            VALUES (@ReservationId, @TableId, @TenantId)
            ON CONFLICT DO NOTHING;
            """;

        // One INSERT per distinct table; an empty list writes nothing.
        foreach (var tableId in tableIds.Distinct())
        {
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new { ReservationId = reservationId, TableId = tableId, Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills the Tables list of each given row in place from a single query over all their ids.
    /// </summary>
    private async Task AttachTablesAsync(IReadOnlyList<ReservationRow> rows, CancellationToken ct)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // LEFT JOIN keeps links whose table row is gone: such entries get a null code and a
        // capacity of 0.
        const string sql = """
            SELECT rt.reservation_id, rt.table_id, t.code AS table_code, COALESCE(t.capacity, 0) AS capacity
            FROM reservation_tables rt
            LEFT JOIN tables t ON t.id = rt.table_id
            WHERE rt.reservation_id = ANY(@Ids) AND rt.tenant_id = @TenantId
            ORDER BY t.code, rt.table_id;
            """;

        var tables = (await Uow.Connection.QueryAsync<ReservationTableInfo>(
            new CommandDefinition(sql, new { Ids = rows.Select(r => r.Id).ToArray(), Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false)).AsList();

        // Rows with no links look up an empty group, so they end up with an empty list rather than
        // null.
        var byReservation = tables.ToLookup(t => t.ReservationId);
        foreach (var row in rows)
        {
            row.Tables = byReservation[row.Id].ToList();
        }
    }

    /// <summary>
    /// Builds parameters from the reservation's properties, then replaces Status with the enum's
    /// name. Dapper would otherwise send the enum's numeric value, which would not match the text
    /// statuses compared in the SQL here.
    /// </summary>
    private static DynamicParameters Parameters(Reservation reservation)
    {
        var p = new DynamicParameters(reservation);
        p.Add("Status", reservation.Status.ToString(), dbType: DbType.String);
        return p;
    }

    /// <summary>
    /// Prepares a new reservation for insert. A caller-supplied id and creation time are kept,
    /// while the tenant, update time, deleted flag and row version are always reset.
    /// </summary>
    private void FillAuditOnInsert(Reservation entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        entity.TenantId = Tenant.TenantId;

        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        entity.UpdatedAtUtc = now;
        entity.IsDeleted = false;
        // Placeholder only; the INSERT's RETURNING row_version replaces it.
        entity.RowVersion = 0;
    }
}
