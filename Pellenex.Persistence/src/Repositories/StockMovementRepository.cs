/*
 * Reads and writes stock movement rows in stock_movements for the current tenant. Inserts go
 * through this class's own FillAuditOnInsert, which assigns Id, TenantId and timestamps. The
 * entity is then bound through DynamicParameters with the two enum fields replaced by their names.
 * Each write is followed by an outbox record holding the serialized entity. Tenant and clock are
 * kept in local fields because the base constructor is given no clock.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Stok hareketleri deposu. <see cref="StockMovement"/>.</summary>
internal sealed class StockMovementRepository : DapperRepositoryBase<StockMovement>, IStockMovementRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public StockMovementRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "stock_movements";

    /// <summary>
    /// Returns one product's movements in one warehouse, newest first by occurred_at_utc, leaving
    /// out soft-deleted rows.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> ListByProductAsync(Guid productId, Guid warehouseId, CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<StockMovement>(new CommandDefinition(
            "\r\nSELECT * FROM stock_movements\r\nWHERE tenant_id = @TenantId AND product_id = @ProductId AND warehouse_id = @WarehouseId AND is_deleted = false\r\nORDER BY occurred_at_utc DESC;",
            new { TenantId = _tenant.TenantId, ProductId = productId, WarehouseId = warehouseId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false)).AsList();

    public override async Task InsertAsync(StockMovement entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        var p = new DynamicParameters(entity);
        // Parameters added by name replace the ones Dapper reads from the entity, so type and
        // ref_document_type are stored as the enum's ToString text rather than its numeric value.
        p.Add("Type", entity.Type.ToString(), DbType.String);
        p.Add("RefDocumentType", entity.RefDocumentType.ToString(), DbType.String);

        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO stock_movements
  (id, tenant_id, branch_id, product_id, warehouse_id, type, quantity, unit_cost, currency,
   ref_document_type, ref_document_id, occurred_at_utc, note,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @ProductId, @WarehouseId, @Type, @Quantity, @UnitCost, @Currency,
   @RefDocumentType, @RefDocumentId, @OccurredAtUtc, @Note,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);", p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(StockMovement entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        // TenantId is taken from the context, overriding the entity's value. The WHERE clause
        // skips soft-deleted rows, so a deleted movement is not changed, though the outbox record
        // is still enqueued.
        p.Add("TenantId", _tenant.TenantId);
        p.Add("Type", entity.Type.ToString(), DbType.String);
        p.Add("RefDocumentType", entity.RefDocumentType.ToString(), DbType.String);

        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE stock_movements SET
  product_id = @ProductId,
  warehouse_id = @WarehouseId,
  type = @Type,
  quantity = @Quantity,
  unit_cost = @UnitCost,
  currency = @Currency,
  ref_document_type = @RefDocumentType,
  ref_document_id = @RefDocumentId,
  occurred_at_utc = @OccurredAtUtc,
  note = @Note,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;", p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Id is kept if already set, while TenantId is always overwritten from the context.
    /// CreatedAtUtc and OccurredAtUtc keep caller values and fall back to the same now, so a
    /// movement with neither set gets both equal to UpdatedAtUtc.
    /// </summary>
    private void FillAuditOnInsert(StockMovement entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.OccurredAtUtc == default) entity.OccurredAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
