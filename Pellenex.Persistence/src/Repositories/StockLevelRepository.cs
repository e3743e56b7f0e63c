/*
 * Stores one stock level per tenant, branch, product and warehouse in the stock_levels table
 * through Dapper, and runs every statement on the unit of work's connection and transaction. Reads
 * filter on the ambient tenant and skip soft-deleted rows. The locking read creates a
 * zero-quantity row if none exists, locks it, has StockRecompute rewrite the quantity from
 * movements, then re-reads it. Because the lock is held until the transaction ends, callers make
 * their read-modify-write inside that same transaction. Inserts and successful updates write the
 * row and then enqueue an outbox record carrying the serialized entity.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class StockLevelRepository : DapperRepositoryBase<StockLevel>, IStockLevelRepository
{
    /// <summary>
    /// Kept alongside the base class copy because every query here reads TenantId from it.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Supplies every audit and recompute timestamp, so tests can control time through this
    /// abstraction.
    /// </summary>
    private readonly IClock _clock;

    public StockLevelRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also passed to the outbox as the entity name in InsertAsync and UpdateAsync.
    /// </summary>
    protected override string TableName => "stock_levels";

    public async Task<StockLevel?> GetAsync(Guid branchId, Guid productId, Guid warehouseId, CancellationToken ct = default)
    {
        // LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing on multiple rows, and the call
        // returns null when no live row matches.
        const string sql = """
            SELECT * FROM stock_levels
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND product_id = @ProductId AND warehouse_id = @WarehouseId AND is_deleted = false
            LIMIT 1;
            """;

        return await Uow.Connection.QuerySingleOrDefaultAsync<StockLevel>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, BranchId = branchId, ProductId = productId, WarehouseId = warehouseId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a DB row lock on this product/warehouse's stock_level row before reading the value
    /// needed for a read-modify-write. Without this, two transactions can both read the same
    /// pre-image and write conflicting absolute values — a lost update.
    ///
    /// Ensures the row exists first (ON CONFLICT DO NOTHING), then locks it with
    /// SELECT ... FOR UPDATE rather than a plain SELECT. Once Postgres aborts a transaction,
    /// every subsequent statement in it fails until a rollback, so the lock must be taken
    /// up front, before the first read.
    /// </summary>
    public async Task<StockLevel> GetForUpdateAsync(Guid branchId, Guid productId, Guid warehouseId,
        CancellationToken ct = default)
    {
        // Read once so the ensure-row insert and the recompute share one instant.
        var ts = _clock.UtcNow;

        // The conflict target names the four key columns with is_deleted = false, so it relies on
        // a unique index over those columns that is limited to live rows. A soft-deleted row
        // therefore does not block a new live row.
        const string ensureRow = """
            INSERT INTO stock_levels
              (id, tenant_id, branch_id, product_id, warehouse_id, quantity, reorder_level,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES (@Id, @TenantId, @BranchId, @ProductId, @WarehouseId, 0, NULL, @Now, NULL, @Now, NULL, false, 0)
            ON CONFLICT (tenant_id, branch_id, product_id, warehouse_id) WHERE is_deleted = false
            DO NOTHING;
            """;

        // If a live row already exists, the freshly generated Id is discarded and the existing row
        // is left untouched.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(ensureRow,
            new { Id = Guid.NewGuid(), TenantId = _tenant.TenantId, BranchId = branchId, ProductId = productId, WarehouseId = warehouseId, Now = ts },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        const string lockRow = """
            SELECT id FROM stock_levels
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND product_id = @ProductId
              AND warehouse_id = @WarehouseId AND is_deleted = false
            LIMIT 1
            FOR UPDATE;
            """;

        // The returned id is ignored, because the statement runs only to take the row lock.
        await Uow.Connection.QueryAsync<Guid>(new CommandDefinition(lockRow,
            new { TenantId = _tenant.TenantId, BranchId = branchId, ProductId = productId, WarehouseId = warehouseId },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Re-derive the count only after the lock is held, from stock_movements, using the same
        // timestamp as the ensure-row insert above.
        await StockRecompute.ExecuteAsync(Uow.Connection, Uow.Transaction, _tenant.TenantId, branchId, productId, warehouseId, ts, ct).ConfigureAwait(false);

        // The row is read again after the recompute, so the returned quantity is the rewritten
        // value and not the value that existed before the lock.
        const string selectSql = """
            SELECT * FROM stock_levels
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND product_id = @ProductId
              AND warehouse_id = @WarehouseId AND is_deleted = false
            LIMIT 1;
            """;

        return await Uow.Connection.QuerySingleOrDefaultAsync<StockLevel>(
            new CommandDefinition(selectSql, new { TenantId = _tenant.TenantId, BranchId = branchId, ProductId = productId, WarehouseId = warehouseId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Resets the cached stock_levels.quantity for this product/warehouse/branch to the true count
    /// derived from stock_movements (see StockRecompute.ExecuteAsync).
    /// </summary>
    public Task RecomputeAsync(Guid branchId, Guid productId, Guid warehouseId,
        CancellationToken ct = default)
        => StockRecompute.ExecuteAsync(Uow.Connection, Uow.Transaction,
            _tenant.TenantId, branchId, productId, warehouseId, _clock.UtcNow, ct);

    // Upserts only reorder_level, never quantity on an existing row. On a fresh insert, quantity
    // is seeded from the sum of stock_movements for this product/warehouse/branch.
    public async Task UpsertReorderLevelAsync(Guid branchId, Guid productId, Guid warehouseId, decimal reorderLevel,
        Guid? updatedBy, CancellationToken ct = default)
    {
        // Used for both created and updated timestamps on insert, and for updated_at_utc on
        // conflict.
        var ts = _clock.UtcNow;

        // For example, live movements of +10 and -3 seed quantity 7 on a new row. With no
        // movements, SUM yields NULL and COALESCE turns it into 0. On conflict, only reorder_level
        // and the update audit columns change.
        const string sql = """
            INSERT INTO stock_levels
              (id, tenant_id, branch_id, product_id, warehouse_id, quantity, reorder_level,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @ProductId, @WarehouseId,
               COALESCE((SELECT SUM(sm.quantity)
                         FROM stock_movements sm
                         WHERE sm.tenant_id = @TenantId AND sm.branch_id = @BranchId
                           AND sm.product_id = @ProductId AND sm.warehouse_id = @WarehouseId
                           AND sm.is_deleted = false), 0),
               @ReorderLevel, @Now, @UpdatedBy, @Now, @UpdatedBy, false, 0)
            ON CONFLICT (tenant_id, branch_id, product_id, warehouse_id) WHERE is_deleted = false
            DO UPDATE SET
              reorder_level = EXCLUDED.reorder_level,
              updated_at_utc = @Now,
              updated_by = @UpdatedBy;
            """;

        // updatedBy fills both created_by and updated_by when a new row is inserted.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Guid.NewGuid(),
            TenantId = _tenant.TenantId,
            BranchId = branchId,
            ProductId = productId,
            WarehouseId = warehouseId,
            ReorderLevel = reorderLevel,
            UpdatedBy = updatedBy,
            Now = ts
        }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public override async Task InsertAsync(StockLevel entity, CancellationToken ct = default)
    {
        // Runs before the SQL so the statement parameters and the outbox payload carry the same
        // Id, tenant and timestamps.
        FillAuditOnInsert(entity);

        const string sql = """
            INSERT INTO stock_levels
              (id, tenant_id, branch_id, product_id, warehouse_id, quantity, reorder_level,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @ProductId, @WarehouseId, @Quantity, @ReorderLevel,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;

        // Dapper binds the columns from the entity's properties of the same names.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The outbox record is enqueued only after the insert statement has completed without
        // throwing.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(StockLevel entity, CancellationToken ct = default)
    {
        // Only the update timestamp is refreshed, and CreatedAtUtc is left as loaded.
        entity.UpdatedAtUtc = _clock.UtcNow;

        // BranchId appears in both SET and WHERE, so this statement can never move a row to
        // another branch. A mismatched branch or tenant matches no row.
        const string sql = """
            UPDATE stock_levels SET
              branch_id = @BranchId,
              product_id = @ProductId,
              warehouse_id = @WarehouseId,
              quantity = @Quantity,
              reorder_level = @ReorderLevel,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND branch_id = @BranchId AND tenant_id = @CurrentTenantId;
            """;

        // The tenant filter is bound separately from the entity, so entity.TenantId never decides
        // which row is updated.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        var rows = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // When zero rows are updated, the method returns quietly without enqueuing anything and
        // without throwing.
        if (rows == 0)
        {
            return;
        }
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a caller-supplied Id and CreatedAtUtc, but always overwrites TenantId with the ambient
    /// tenant and UpdatedAtUtc with the current time.
    /// </summary>
    private void FillAuditOnInsert(StockLevel entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // default(DateTime) marks an unset creation time and is replaced with now.
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }
        entity.UpdatedAtUtc = now;
    }
}
