/*
 * Stores and reads kitchen tickets in the kitchen_tickets table through Dapper, limited to the
 * current tenant, and every read skips soft-deleted rows. Every statement runs on the unit of
 * work's connection and transaction. After each insert or update SQL statement, the repository
 * also enqueues an outbox record holding the serialized ticket. All timestamps come from the
 * injected clock rather than the database. LockForUpdateAsync lets a caller read a ticket and
 * change it with no other writer getting in between.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Oshxonadagi chek (station). Row lock — idempotent taqsimlash uchun.</summary>
internal sealed class KitchenTicketRepository : DapperRepositoryBase<KitchenTicket>, IKitchenTicketRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public KitchenTicketRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "kitchen_tickets";

    /// <summary>
    /// Uses SELECT ... FOR UPDATE, so the returned row stays locked until the surrounding
    /// transaction ends. Call it inside the unit of work's transaction and do the follow-up
    /// UpdateAsync in that same transaction. Returns null when the id is missing, deleted or
    /// belongs to another tenant.
    /// </summary>
    public async Task<KitchenTicket?> LockForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM kitchen_tickets WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<KitchenTicket>(
            new CommandDefinition(sql, new { Id = id, Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// A null station returns open tickets for every station. The list is sorted oldest first, and
    /// id breaks ties so the order stays stable for equal open times.
    /// </summary>
    public async Task<IReadOnlyList<KitchenTicket>> ListOpenAsync(string? station, CancellationToken ct = default)
    {
        // Bekor qilingan/yopilgan cheklar ish qatorida chiqmaydi. Faqat bugungi smena —
        // bir necha kun oldingi unutilgan chek oshxonani to'ldirib yubormasin.
        var sql = station is null
            ? "SELECT * FROM kitchen_tickets WHERE closed_at_utc IS NULL AND opened_at_utc > @Since AND tenant_id = @TenantId AND is_deleted = false ORDER BY opened_at_utc ASC, id;"
            : "SELECT * FROM kitchen_tickets WHERE station = @Station AND closed_at_utc IS NULL AND opened_at_utc > @Since AND tenant_id = @TenantId AND is_deleted = false ORDER BY opened_at_utc ASC, id;";
        // Since is now minus 24 hours, and the comparison is strict. At 10:00 UTC, a ticket opened
        // exactly at 10:00 the previous day is already excluded.
        var rows = await Uow.Connection.QueryAsync<KitchenTicket>(
            new CommandDefinition(sql, new { Station = station, Tenant.TenantId, Since = _clock.UtcNow.AddHours(-24) }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Newest first, the reverse of ListOpenAsync.
    /// </summary>
    public async Task<IReadOnlyList<KitchenTicket>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        // Cheklar tarixi — yopilgan/bekor qilinganlar ham.
        const string sql = "SELECT * FROM kitchen_tickets WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false ORDER BY opened_at_utc DESC;";
        var rows = await Uow.Connection.QueryAsync<KitchenTicket>(
            new CommandDefinition(sql, new { SaleId = saleId, Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(KitchenTicket entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);

        // Status is added explicitly as the enum's name string. Without it, Dapper would send the
        // enum's underlying numeric value to the status column.
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), System.Data.DbType.String);

        const string sql = """
            INSERT INTO kitchen_tickets
              (id, tenant_id, branch_id, sale_id, table_id, number, station, append_request_id, course_no, status, opened_at_utc, closed_at_utc, note,
               service_type, order_no, moved_from_ticket_id,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @SaleId, @TableId, @Number, @Station, @AppendRequestId, @CourseNo, @Status, @OpenedAtUtc, @ClosedAtUtc, @Note,
               @ServiceType, @OrderNo, @MovedFromTicketId,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        // The outbox payload is serialized after FillAuditOnInsert, so it carries the generated
        // id, tenant and timestamps.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(KitchenTicket entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;

        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), System.Data.DbType.String);
        // TenantId comes from the tenant context, not from the entity. The WHERE clause can
        // therefore only match rows of the current tenant.
        p.Add("TenantId", _tenant.TenantId);

        // Only the listed columns change. tenant_id, branch_id, course_no, service_type, order_no,
        // moved_from_ticket_id and the created_* columns keep their inserted values.
        const string sql = """
            UPDATE kitchen_tickets SET
              sale_id = @SaleId, table_id = @TableId, number = @Number, station = @Station,
              append_request_id = @AppendRequestId,
              status = @Status, opened_at_utc = @OpenedAtUtc, closed_at_utc = @ClosedAtUtc, note = @Note,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a caller-supplied Id, CreatedAtUtc and OpenedAtUtc and fills them only when they hold
    /// default values. TenantId is always overwritten from the context. UpdatedAtUtc is always set
    /// to the same instant used for the defaults.
    /// </summary>
    private void FillAuditOnInsert(KitchenTicket entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        if (entity.OpenedAtUtc == default)
        {
            entity.OpenedAtUtc = now;
        }

        entity.UpdatedAtUtc = now;
    }
}
