/*
 * Stores stock count line items through Dapper on the unit of work's connection and transaction,
 * scoping every query to the current tenant and skipping soft-deleted rows. Writes go through
 * InsertAsync and UpdateAsync. Each stamps audit fields from the injected clock, runs its SQL and
 * then enqueues an outbox entry carrying the serialized entity, so every row write is paired with
 * an outbox record.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class StockCountItemRepository : DapperRepositoryBase<StockCountItem>, IStockCountItemRepository
{
    /// <summary>
    /// The tenant and clock are kept here as well as passed to the base, because the queries and
    /// audit stamping below read them directly.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public StockCountItemRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "stock_count_items";

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing when several live rows share a count
    /// and product; it returns null when none match.
    /// </summary>
    public async Task<StockCountItem?> GetByCountAndProductAsync(Guid stockCountId, Guid productId, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM stock_count_items WHERE tenant_id=@TenantId AND stock_count_id=@StockCountId AND product_id=@ProductId AND is_deleted=false LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<StockCountItem>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, StockCountId = stockCountId, ProductId = productId }, Uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Rows come back oldest first by creation time, and an unknown count yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StockCountItem>> ListByCountAsync(Guid stockCountId, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM stock_count_items WHERE tenant_id=@TenantId AND stock_count_id=@StockCountId AND is_deleted=false ORDER BY created_at_utc;";
        var rows = await Uow.Connection.QueryAsync<StockCountItem>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, StockCountId = stockCountId }, Uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Audit fields are filled before the SQL runs, so the inserted row and the outbox payload
    /// carry the same id, tenant and timestamps.
    /// </summary>
    public override async Task InsertAsync(StockCountItem entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = @"INSERT INTO stock_count_items
(id,tenant_id,stock_count_id,product_id,product_name_snapshot,expected_qty,counted_qty,created_at_utc,created_by,updated_at_utc,updated_by,is_deleted)
VALUES (@Id,@TenantId,@StockCountId,@ProductId,@ProductNameSnapshot,@ExpectedQty,@CountedQty,@CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted);";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct));
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct);
    }

    /// <summary>
    /// Only counted_qty, updated_at_utc and updated_by are written, so changes to other properties
    /// are not persisted, though they still appear in the outbox payload.
    /// </summary>
    public override async Task UpdateAsync(StockCountItem entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        const string sql = "UPDATE stock_count_items SET counted_qty=@CountedQty,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy WHERE id=@Id AND tenant_id=@TenantId;";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct));
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct);
    }

    /// <summary>
    /// A caller-supplied id and creation time are kept, but the tenant is always overwritten with
    /// the current one and UpdatedAtUtc is set to now; SpecifyKind labels the clock value as UTC
    /// without converting it.
    /// </summary>
    private void FillAuditOnInsert(StockCountItem entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
