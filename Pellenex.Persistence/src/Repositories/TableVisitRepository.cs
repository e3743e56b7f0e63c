/*
 * Stores restaurant table visits and their table-group memberships in PostgreSQL through Dapper.
 * Every statement runs on the unit of work's connection and transaction and is filtered by the
 * current tenant. Opening a visit inserts the visit row under a partial unique index, then sets up
 * its primary membership, and only then queues an outbox message. Updates follow the same order:
 * they close all memberships when the visit becomes Closed, and otherwise move the primary
 * membership to the visit's current table. Read methods add group data to visit rows, optionally
 * adding one extra row per secondary table, and waiter hand-overs are logged in a separate history
 * table that is not sent to the outbox.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <see cref="ITableVisitRepository"/> — masa ziyareti. İki master/detail tablosu vardır:
/// <c>table_visits</c> (ziyaret) ve <c>table_visit_tables</c> (masa grubu). Outbox'a yalnız
/// <c>table_visits</c> satırları yazılır; üyelik satırları yereldir.
///
/// <para>Aktif ziyaret tekilliği kısmi benzersiz indekslerle korunur:
/// <c>ux_tv_one_open_per_table</c> (masa başına bir açık ziyaret) ve
/// <c>ux_tvt_one_active_per_table</c> (masa başına bir aktif üyelik).</para>
/// </summary>
internal sealed class TableVisitRepository : DapperRepositoryBase<TableVisit>, ITableVisitRepository
{
    /// <summary>
    /// Source of every timestamp this repository writes, so inserts, updates, joins and leaves
    /// share one clock instead of reading the system time directly.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// Shared projection for visit rows. The LEFT JOINs keep a visit even when its table, sale or
    /// waiter row is missing, leaving those name and status columns null. The waiter join also
    /// drops soft-deleted users, so a deleted waiter yields a null waiter_name while waiter_user_id
    /// is still returned.
    /// </summary>
    private const string RowSelect = """
        SELECT v.id, v.branch_id, v.table_id, t.code AS table_code, t.name AS table_name,
               t.capacity AS table_capacity, v.sale_id, s.status AS sale_status, v.guest_count,
               v.waiter_user_id, w.full_name AS waiter_name, v.status, v.opened_at_utc, v.opened_by,
               v.closed_at_utc, v.closed_by, v.close_reason, v.row_version
        FROM table_visits v
        LEFT JOIN tables t ON t.id = v.table_id
        LEFT JOIN sales s ON s.id = v.sale_id
        LEFT JOIN users w ON w.id = v.waiter_user_id AND w.is_deleted = false
        """;

    /// <summary>
    /// Shared projection for membership rows. The inner join to table_visits drops memberships
    /// whose visit row is absent, and primary_table_id, branch_id and sale_id come from the owning
    /// visit rather than from the membership itself.
    /// </summary>
    private const string MembershipSelect = """
        SELECT m.visit_id, m.table_id, m.is_primary, v.table_id AS primary_table_id, v.branch_id, v.sale_id,
               t.code AS table_code, t.name AS table_name, t.capacity AS table_capacity, m.joined_at_utc
        FROM table_visit_tables m
        JOIN table_visits v ON v.id = m.visit_id
        LEFT JOIN tables t ON t.id = m.table_id
        """;

    /// <summary>
    /// The base class receives the unit of work, outbox and tenant; the clock is the only
    /// dependency this class keeps for itself.
    /// </summary>
    public TableVisitRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _clock = clock;
    }

    /// <summary>
    /// Used both as the base class's table name and as the entity name passed to the outbox when
    /// visits are inserted or updated.
    /// </summary>
    protected override string TableName => "table_visits";

    /// <summary>Satırı <c>FOR UPDATE</c> ile kilitler — ardışık işlemleri seri hâle getirir.</summary>
    public async Task<TableVisit?> LockForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        // SELECT * relies on Dapper matching the table's column names to TableVisit properties.
        // FOR UPDATE keeps the row locked until the surrounding transaction ends, so this only
        // serializes work when Uow.Transaction is an open transaction.
        var conn = Uow.Connection;
        const string sql = """
            SELECT * FROM table_visits
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
            FOR UPDATE;
            """;
        return await conn.QuerySingleOrDefaultAsync<TableVisit>(
            new CommandDefinition(sql, new { Id = id, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Masanın açık (status=Open) ziyaretini <c>FOR UPDATE</c> ile kilitler.</summary>
    public async Task<TableVisit?> FindOpenByTableForUpdateAsync(Guid tableId, CancellationToken ct = default)
    {
        // Returns null when the table has no open, non-deleted visit. LIMIT 1 keeps
        // QuerySingleOrDefault from throwing even if more than one row ever matched.
        var conn = Uow.Connection;
        const string sql = """
            SELECT * FROM table_visits
            WHERE table_id = @TableId AND status = 'Open' AND tenant_id = @TenantId AND is_deleted = false
            LIMIT 1
            FOR UPDATE;
            """;
        return await conn.QuerySingleOrDefaultAsync<TableVisit>(
            new CommandDefinition(sql, new { TableId = tableId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Fişin açık (status=Open) ziyaretini <c>FOR UPDATE</c> ile kilitler.</summary>
    public async Task<TableVisit?> FindOpenBySaleForUpdateAsync(Guid saleId, CancellationToken ct = default)
    {
        // Same locking lookup as the table-based one, but keyed by sale: null when the sale has no
        // open visit, otherwise the first match locked until the transaction ends.
        var conn = Uow.Connection;
        const string sql = """
            SELECT * FROM table_visits
            WHERE sale_id = @SaleId AND status = 'Open' AND tenant_id = @TenantId AND is_deleted = false
            LIMIT 1
            FOR UPDATE;
            """;
        return await conn.QuerySingleOrDefaultAsync<TableVisit>(
            new CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Eşzamanlılığa dayanıklı ekleme. Benzersiz kısmi indeks <c>ux_tv_one_open_per_table</c>
    /// meşgul masaya yarışı kapatır: çakışma varsa <c>false</c> döner. Ardından ziyaretin primary
    /// üyeliği kurulur (<see cref="TryInsertMembershipAsync"/>).
    /// </summary>
    public async Task<bool> TryInsertOpenAsync(TableVisit visit, CancellationToken ct = default)
    {
        // Assigns the id, tenant, timestamps and a RowVersion of 0 before the statement binds its
        // parameters from the entity. Status is forced to Open so the row falls under the partial
        // index used by ON CONFLICT.
        FillAuditOnInsert(visit);   // denetim alanlarını doldurur
        visit.Status = "Open";

        var conn = Uow.Connection;
        // The ON CONFLICT target names table_id with the same predicate as the partial unique
        // index for open visits. If another open visit already holds the table, DO NOTHING inserts
        // nothing, RETURNING yields no row, and the query returns null instead of raising a unique
        // violation.
        const string sql = """
            INSERT INTO table_visits
              (id, tenant_id, branch_id, table_id, sale_id, guest_count, waiter_user_id, status,
               opened_at_utc, opened_by, closed_at_utc, closed_by, close_reason,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @TableId, @SaleId, @GuestCount, @WaiterUserId, @Status,
               @OpenedAtUtc, @OpenedBy, @ClosedAtUtc, @ClosedBy, @CloseReason,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
            ON CONFLICT (table_id) WHERE status = 'Open' AND is_deleted = false DO NOTHING
            RETURNING row_version;
            """;
        var newRowVersion = await conn.QuerySingleOrDefaultAsync<long?>(
            new CommandDefinition(sql, visit, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // A null result means the insert was skipped because of a conflict. The method returns
        // before any membership or outbox work, so a lost race leaves no side effects.
        if (newRowVersion is null)
        {
            return false;   // masada zaten açık ziyaret var
        }

        // Copies the row_version that the database returned, so the entity matches the stored row
        // for later updates.
        visit.RowVersion = newRowVersion.Value;

        // Yeni açık ziyaretin primary üyeliğini kurar.
        if (!await EnsurePrimaryMembershipAsync(visit, ct).ConfigureAwait(false))
        {
            // When this throws, the visit row has already been inserted in the current
            // transaction. The table already had an active membership, for example as a secondary
            // in another visit's group.
            throw new InvalidOperationException("Masa eşzamanlı olarak bir masa grubuna eklendi; yeniden deneyin.");
        }

        // The outbox message is queued only after both the visit row and its primary membership
        // exist, so a failed open never produces an insert message.
        await Outbox.EnqueueAsync(TableName, visit.Id, "insert", OutboxJson.Serialize(visit), ct).ConfigureAwait(false);
        return true;
    }

    public override async Task InsertAsync(TableVisit entity, CancellationToken ct = default)
    {
        // Turns the false result of TryInsertOpenAsync into an exception for callers that use the
        // plain insert contract.
        if (!await TryInsertOpenAsync(entity, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Masada zaten açık bir ziyaret var.");
        }
    }

    public override async Task UpdateAsync(TableVisit entity, CancellationToken ct = default)
    {
        // UpdatedAtUtc and TenantId are set on the entity before binding because the statement
        // reads them as parameters. Setting TenantId from the context means the WHERE clause only
        // ever matches the current tenant's row.
        entity.UpdatedAtUtc = _clock.UtcNow;
        entity.TenantId = Tenant.TenantId;

        var conn = Uow.Connection;
        const string sql = """
            UPDATE table_visits SET
              table_id = @TableId,
              sale_id = @SaleId,
              guest_count = @GuestCount,
              waiter_user_id = @WaiterUserId,
              status = @Status,
              closed_at_utc = @ClosedAtUtc,
              closed_by = @ClosedBy,
              close_reason = @CloseReason,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId
            RETURNING row_version;
            """;
        // QuerySingleAsync throws when no row matches the id and tenant, so an unknown id fails
        // here before any membership or outbox work.
        var newRowVersion = await conn.QuerySingleAsync<long>(
            new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        entity.RowVersion = newRowVersion;

        // Kapanışta ziyaretin tüm aktif üyelikleri kapatılır; aksi hâlde primary üyelik
        // ziyaretin güncel masasına göre düzenlenir.
        if (entity.Status == "Closed")
        {
            // The leave time prefers ClosedAtUtc and falls back to the UpdatedAtUtc just set; the
            // actor falls back the same way from ClosedBy to UpdatedBy.
            await CloseAllMembershipsAsync(entity.Id, entity.ClosedAtUtc ?? entity.UpdatedAtUtc, entity.ClosedBy ?? entity.UpdatedBy, ct)
                .ConfigureAwait(false);
        }
        else if (!await EnsurePrimaryMembershipAsync(entity, ct).ConfigureAwait(false))
        {
            // This branch runs after the visit row already points at the new table in this
            // transaction. EnsurePrimaryMembershipAsync returns false when the target table holds
            // another active membership, including a secondary seat in this same visit.
            throw new InvalidOperationException("Hedef masa bir masa grubunda; önce gruptan çıkarın.");
        }

        // Queued after the membership changes succeed, so a rejected table move does not send an
        // update message.
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>Masanın açık bir ziyaretteki aktif (ayrılmamış) üyeliğini döndürür.</summary>
    public async Task<TableVisitMembership?> FindActiveMembershipAsync(Guid tableId, CancellationToken ct = default)
    {
        // A membership counts as active only if it has not been left, is not deleted, and its
        // visit is still Open and not deleted. A leftover membership on a closed visit is
        // therefore not returned.
        var conn = Uow.Connection;
        const string sql = MembershipSelect + """
             WHERE m.table_id = @TableId AND m.tenant_id = @TenantId
               AND m.left_at_utc IS NULL AND m.is_deleted = false
               AND v.status = 'Open' AND v.is_deleted = false
             LIMIT 1;
            """;
        return await conn.QuerySingleOrDefaultAsync<TableVisitMembership>(
            new CommandDefinition(sql, new { TableId = tableId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TableVisitMembership>> ListActiveMembershipsAsync(Guid visitId, CancellationToken ct = default)
    {
        // Reuses the same group loader that the row-reading methods use, passing a single visit
        // id.
        var infos = await TableGroupInfo.LoadAsync(
            Uow.Connection, Uow.Transaction, Tenant.TenantId, new[] { visitId }, ct).ConfigureAwait(false);
        // A visit with no active memberships yields an empty list rather than null.
        return infos.TryGetValue(visitId, out var members) ? members : new List<TableVisitMembership>();
    }

    public async Task<bool> TryInsertMembershipAsync(TableVisitTable membership, CancellationToken ct = default)
    {
        // Fills the id, tenant, join time and audit fields only where the caller left them empty.
        // CreatedBy and UpdatedBy fall back to JoinedBy.
        if (membership.Id == Guid.Empty)
        {
            membership.Id = Guid.NewGuid();
        }
        membership.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        if (membership.JoinedAtUtc == default)
        {
            membership.JoinedAtUtc = now;
        }
        membership.CreatedAtUtc = now;
        membership.UpdatedAtUtc = now;
        membership.CreatedBy ??= membership.JoinedBy;
        membership.UpdatedBy ??= membership.JoinedBy;

        // Aktif üyelik tekilliği kısmi indeksle korunur; çakışmada satır eklenmez (DO NOTHING).
        var conn = Uow.Connection;
        // The conflict target matches the partial unique index on active memberships, so a table
        // can hold at most one unleft membership across all visits. A second join returns no row
        // instead of raising an error.
        const string sql = """
            INSERT INTO table_visit_tables
              (id, tenant_id, visit_id, table_id, is_primary, joined_at_utc, left_at_utc, joined_by, left_by,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @VisitId, @TableId, @IsPrimary, @JoinedAtUtc, NULL, @JoinedBy, NULL,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            ON CONFLICT (table_id) WHERE left_at_utc IS NULL AND is_deleted = false DO NOTHING
            RETURNING row_version;
            """;
        var newRowVersion = await conn.QuerySingleOrDefaultAsync<long?>(
            new CommandDefinition(sql, membership, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Null means the table already has an active membership, in this visit or another. Nothing
        // was written and RowVersion is left unchanged.
        if (newRowVersion is null)
        {
            return false;   // masanın zaten aktif bir üyeliği var
        }
        membership.RowVersion = newRowVersion.Value;
        return true;
    }

    public async Task<bool> LeaveMembershipAsync(Guid visitId, Guid tableId, Guid? actorUserId, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        var conn = Uow.Connection;
        // The is_primary = false filter means this only ever detaches secondary tables. The
        // primary membership changes only through EnsurePrimaryMembershipAsync or when the visit
        // closes.
        const string sql = """
            UPDATE table_visit_tables SET
              left_at_utc = @Now, left_by = @Actor, updated_at_utc = @Now, updated_by = @Actor
            WHERE visit_id = @VisitId AND table_id = @TableId AND tenant_id = @TenantId
              AND is_primary = false AND left_at_utc IS NULL AND is_deleted = false;
            """;
        var affected = await conn.ExecuteAsync(
            new CommandDefinition(sql, new { VisitId = visitId, TableId = tableId, TenantId = Tenant.TenantId, Now = now, Actor = actorUserId },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // False when nothing matched: the table is the primary, it already left, or it never
        // belonged to this visit.
        return affected > 0;
    }

    /// <summary>
    /// Ziyaretin primary masasının üyeliğini idempotent tutar: primary masa değiştiyse eski
    /// üyeliği kapatıp yeni masayı bağlar. Yeni masanın başka bir aktif üyeliği varsa
    /// (<c>ux_tvt_one_active_per_table</c>) <c>false</c> döner.
    /// </summary>
    private async Task<bool> EnsurePrimaryMembershipAsync(TableVisit visit, CancellationToken ct)
    {
        var now = _clock.UtcNow;
        var conn = Uow.Connection;

        // Step one closes any active primary membership on a table other than the visit's current
        // TableId. For example, moving a visit from table A to table B marks A's primary row as
        // left.
        const string leaveOldSql = """
            UPDATE table_visit_tables SET
              left_at_utc = @Now, left_by = @Actor, updated_at_utc = @Now, updated_by = @Actor
            WHERE visit_id = @VisitId AND tenant_id = @TenantId AND is_primary
              AND table_id <> @TableId AND left_at_utc IS NULL AND is_deleted = false;
            """;
        await conn.ExecuteAsync(new CommandDefinition(leaveOldSql,
            new { VisitId = visit.Id, TenantId = Tenant.TenantId, TableId = visit.TableId, Now = now, Actor = visit.UpdatedBy },
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        const string existsSql = """
            SELECT EXISTS (
                SELECT 1 FROM table_visit_tables
                WHERE visit_id = @VisitId AND tenant_id = @TenantId AND is_primary AND table_id = @TableId
                  AND left_at_utc IS NULL AND is_deleted = false);
            """;
        // Step two: if an active primary membership already exists for the current table, nothing
        // changed and no insert is attempted. This keeps repeated updates on an unmoved visit from
        // failing on the partial index.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(existsSql,
            new { VisitId = visit.Id, TenantId = Tenant.TenantId, TableId = visit.TableId },
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (exists)
        {
            return true;   // primary değişmedi
        }

        // Step three links the new primary table. The joiner is the visit's UpdatedBy, or OpenedBy
        // on a fresh open where UpdatedBy may be null.
        var membership = new TableVisitTable
        {
            VisitId = visit.Id,
            TableId = visit.TableId,
            IsPrimary = true,
            JoinedAtUtc = now,
            JoinedBy = visit.UpdatedBy ?? visit.OpenedBy,
        };
        // False here means the table already has an active membership. The old primary row from
        // step one has already been marked as left in this transaction.
        return await TryInsertMembershipAsync(membership, ct).ConfigureAwait(false);
    }

    /// <summary>Ziyaretin tüm aktif üyelerini kapatır (ziyaret kapatılırken).</summary>
    private async Task CloseAllMembershipsAsync(Guid visitId, DateTime leftAtUtc, Guid? actorUserId, CancellationToken ct)
    {
        // Closes every unleft membership of the visit, primary and secondary alike. left_at_utc
        // takes the caller's close time, while updated_at_utc always takes the current clock.
        var conn = Uow.Connection;
        const string sql = """
            UPDATE table_visit_tables SET
              left_at_utc = @LeftAt, left_by = @Actor, updated_at_utc = @Now, updated_by = @Actor
            WHERE visit_id = @VisitId AND tenant_id = @TenantId AND left_at_utc IS NULL AND is_deleted = false;
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql,
            new { VisitId = visitId, TenantId = Tenant.TenantId, LeftAt = leftAtUtc, Now = _clock.UtcNow, Actor = actorUserId },
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Satırlara birleşik-grup alanlarını doldurur; <paramref name="expandSecondaries"/> ile ikincil masa başına ek satır üretilir.</summary>
    private async Task<List<TableVisitRow>> ApplyGroupsAsync(List<TableVisitRow> rows, bool expandSecondaries, CancellationToken ct)
    {
        // Returns at once for an empty list, so no group query runs.
        if (rows.Count == 0)
        {
            return rows;
        }
        // Loads group members for all distinct visit ids in one call rather than one query per
        // row.
        var infos = await TableGroupInfo.LoadAsync(
            Uow.Connection, Uow.Transaction, Tenant.TenantId, rows.Select(r => r.Id).Distinct().ToList(), ct).ConfigureAwait(false);
        var result = new List<TableVisitRow>(rows.Count);
        foreach (var row in rows)
        {
            result.Add(row);
            // Visits with fewer than two members are not groups. Their rows are added unchanged,
            // without group fields.
            if (!infos.TryGetValue(row.Id, out var members) || members.Count < 2)
            {
                continue;
            }
            // The group info is built relative to the row's own table, which is the visit's
            // primary table, and then copied onto the row.
            var info = TableGroupInfo.From(row.TableId, members);
            info.ApplyTo(row);
            if (!expandSecondaries)
            {
                continue;
            }
            // Each member whose table differs from the row's table gets a clone placed right after
            // the source row. For example, a visit on T1 with members T1, T2 and T3 gives the row
            // for T1 followed by clones for T2 and T3, which is three rows in total.
            foreach (var secondary in members.Where(m => m.TableId != row.TableId))
            {
                var clone = TableGroupInfo.CloneForTable(row, secondary);
                info.ApplyTo(clone);
                result.Add(clone);
            }
        }
        return result;
    }

    public async Task InsertWaiterAssignmentAsync(TableVisitWaiterAssignment assignment, CancellationToken ct = default)
    {
        // Fills the id, tenant and assignment time only where missing. The statement is a plain
        // insert with no conflict handling and no outbox message.
        if (assignment.Id == Guid.Empty)
        {
            assignment.Id = Guid.NewGuid();
        }
        assignment.TenantId = Tenant.TenantId;
        if (assignment.AssignedAtUtc == default)
        {
            assignment.AssignedAtUtc = _clock.UtcNow;
        }

        var conn = Uow.Connection;
        const string sql = """
            INSERT INTO table_visit_waiter_assignments
              (id, tenant_id, visit_id, previous_waiter_user_id, new_waiter_user_id, assigned_by, assigned_at_utc, device_id)
            VALUES
              (@Id, @TenantId, @VisitId, @PreviousWaiterUserId, @NewWaiterUserId, @AssignedBy, @AssignedAtUtc, @DeviceId);
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, assignment, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TableVisitWaiterAssignment>> ListWaiterAssignmentsAsync(Guid visitId, CancellationToken ct = default)
    {
        var conn = Uow.Connection;
        // assigned_at_utc gives the history order, and id breaks ties so that entries with equal
        // timestamps come back in a stable order.
        const string sql = """
            SELECT * FROM table_visit_waiter_assignments
            WHERE visit_id = @VisitId AND tenant_id = @TenantId
            ORDER BY assigned_at_utc, id;
            """;
        var rows = await conn.QueryAsync<TableVisitWaiterAssignment>(
            new CommandDefinition(sql, new { VisitId = visitId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<TableVisitWaiterAssignmentRow>> ListWaiterAssignmentRowsAsync(Guid visitId, CancellationToken ct = default)
    {
        var conn = Uow.Connection;
        // Every join is a LEFT JOIN restricted to the assignment's tenant, so an entry still
        // appears when a user or device is missing, with the matching name column set to null.
        const string sql = """
            SELECT a.id, a.visit_id, a.previous_waiter_user_id, pw.full_name AS previous_waiter_name,
                   a.new_waiter_user_id, nw.full_name AS new_waiter_name, a.assigned_by, ab.full_name AS assigned_by_name,
                   a.assigned_at_utc, a.device_id, d.name AS device_name
            FROM table_visit_waiter_assignments a
            LEFT JOIN users pw ON pw.id = a.previous_waiter_user_id AND pw.tenant_id = a.tenant_id
            LEFT JOIN users nw ON nw.id = a.new_waiter_user_id AND nw.tenant_id = a.tenant_id
            LEFT JOIN users ab ON ab.id = a.assigned_by AND ab.tenant_id = a.tenant_id
            LEFT JOIN devices d ON d.id = a.device_id AND d.tenant_id = a.tenant_id
            WHERE a.visit_id = @VisitId AND a.tenant_id = @TenantId
            ORDER BY a.assigned_at_utc, a.id;
            """;
        var rows = await conn.QueryAsync<TableVisitWaiterAssignmentRow>(
            new CommandDefinition(sql, new { VisitId = visitId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<Guid?> FindOpenVisitIdByTableAsync(Guid tableId, CancellationToken ct = default)
    {
        // Ordering by the boolean in descending order puts a visit whose primary table is the
        // requested table before one that only holds it as a member. Among equal matches the
        // oldest open visit wins, and null is returned when no open visit matches.
        var conn = Uow.Connection;
        // Grubun herhangi bir üyesi eşleşir; primary masa isabeti öncelik alır.
        const string sql = """
            SELECT v.id FROM table_visits v
            WHERE v.tenant_id = @TenantId AND v.status = 'Open' AND v.is_deleted = false
              AND (v.table_id = @TableId
                   OR EXISTS (SELECT 1 FROM table_visit_tables m
                              WHERE m.visit_id = v.id AND m.table_id = @TableId
                                AND m.left_at_utc IS NULL AND m.is_deleted = false))
            ORDER BY (v.table_id = @TableId) DESC, v.opened_at_utc
            LIMIT 1;
            """;
        return await conn.QuerySingleOrDefaultAsync<Guid?>(
            new CommandDefinition(sql, new { TableId = tableId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Ziyareti masa, fiş ve garson bilgileriyle tek satır olarak döndürür.</summary>
    public async Task<TableVisitRow?> GetRowAsync(Guid id, CancellationToken ct = default)
    {
        // GetRowAsync returns null when the visit is missing, soft-deleted or belongs to another
        // tenant.
        const string sql = RowSelect + " WHERE v.id = @Id AND v.tenant_id = @TenantId AND v.is_deleted = false;";
        var conn = Uow.Connection;
        var row = await conn.QuerySingleOrDefaultAsync<TableVisitRow>(
            new CommandDefinition(sql, new { Id = id, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // With expandSecondaries false, ApplyGroupsAsync returns exactly the one row it was given,
        // so index 0 is always present.
        return row is null ? null : (await ApplyGroupsAsync(new List<TableVisitRow> { row }, expandSecondaries: false, ct).ConfigureAwait(false))[0];
    }

    /// <summary>Şubenin açık ziyaretleri; birleşik gruplarda ikincil masalar ayrı satır olarak eklenir.</summary>
    public async Task<IReadOnlyList<TableVisitRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default)
    {
        // Rows come back ordered by opening time and then id. After expansion, each group's
        // secondary clones follow their primary row in that order.
        const string sql = RowSelect + """
             WHERE v.tenant_id = @TenantId AND v.branch_id = @BranchId
               AND v.status = 'Open' AND v.is_deleted = false
             ORDER BY v.opened_at_utc, v.id;
            """;
        var conn = Uow.Connection;
        IEnumerable<TableVisitRow> rows = await conn.QueryAsync<TableVisitRow>(new CommandDefinition(sql,
            new { TenantId = Tenant.TenantId, BranchId = branchId },
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return await ApplyGroupsAsync(rows.AsList(), expandSecondaries: true, ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(TableVisit entity)
    {
        // Caller-supplied Id, CreatedAtUtc and OpenedAtUtc are kept, while UpdatedAtUtc is always
        // overwritten with the current time.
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
        if (entity.OpenedAtUtc == default)
        {
            entity.OpenedAtUtc = now;
        }
        // The insert sends 0 as row_version. TryInsertOpenAsync then replaces it with whatever
        // value RETURNING reports.
        entity.RowVersion = 0;
    }
}
