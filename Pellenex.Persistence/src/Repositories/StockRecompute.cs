/*
 * Brings one stock level row, keyed by tenant, branch, product and warehouse, in line with the
 * stock movements ledger. ExecuteAsync runs three statements in a fixed order on the caller's
 * connection and transaction. It creates the row at quantity zero if it is missing, locks it, and
 * then overwrites its quantity with the ledger sum.
 */
using System.Data;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Stock-level recompute helper: ensures the stock level row exists, locks it and recomputes it
/// within the given transaction.
/// </summary>
internal static class StockRecompute
{
    /// <summary>
    /// ON CONFLICT on the live-row key turns this into a no-op when the row already exists, so
    /// concurrent callers do not fail on the unique key, and the freshly generated Id goes unused.
    /// </summary>
    private const string EnsureSql = @"
INSERT INTO stock_levels
  (id, tenant_id, branch_id, product_id, warehouse_id, quantity, reorder_level,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
VALUES
  (@Id, @TenantId, @BranchId, @ProductId, @WarehouseId, 0,
   NULL, @Now, NULL, @Now, NULL, false, 0)
ON CONFLICT (tenant_id, branch_id, product_id, warehouse_id) WHERE is_deleted = false
DO NOTHING;";

    private const string LockSql = @"
SELECT id FROM stock_levels
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND product_id = @ProductId
  AND warehouse_id = @WarehouseId AND is_deleted = false
LIMIT 1
FOR UPDATE;";

    /// <summary>Recompute from the stock_movements ledger. SUM over all non-deleted rows; an empty sum
    /// is coalesced to 0.</summary>
    private const string UpdateSql = @"
UPDATE stock_levels sl
SET quantity = COALESCE((
        SELECT SUM(sm.quantity)
        FROM stock_movements sm
        WHERE sm.tenant_id = @TenantId
          AND sm.branch_id = @BranchId
          AND sm.product_id = @ProductId
          AND sm.warehouse_id = @WarehouseId
          AND sm.is_deleted = false
    ), 0),
    updated_at_utc = @Now
WHERE sl.tenant_id = @TenantId
  AND sl.branch_id = @BranchId
  AND sl.product_id = @ProductId
  AND sl.warehouse_id = @WarehouseId
  AND sl.is_deleted = false;";

    /// <summary>
    /// The lock must follow the ensure step so that a row exists to lock, and it must precede the
    /// update so two recomputes of the same key run one after the other. With a null transaction
    /// each statement commits on its own, and the lock ends before the update. Example: live
    /// movements of +10, -3 and +5 set quantity to 12.
    /// </summary>
    public static async Task ExecuteAsync(IDbConnection conn, IDbTransaction? tx,
        Guid tenantId, Guid branchId, Guid productId, Guid warehouseId,
        DateTime nowUtc, CancellationToken ct = default)
    {
        var args = new
        {
            Id = Guid.NewGuid(), TenantId = tenantId, BranchId = branchId,
            ProductId = productId, WarehouseId = warehouseId, Now = nowUtc,
        };

        await conn.ExecuteAsync(new CommandDefinition(EnsureSql, args, tx, cancellationToken: ct)).ConfigureAwait(false);
        // QuerySingleAsync throws if no live row is found, so the update never runs against a
        // missing row.
        await conn.QuerySingleAsync<Guid>(new CommandDefinition(LockSql, args, tx, cancellationToken: ct)).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(UpdateSql, args, tx, cancellationToken: ct)).ConfigureAwait(false);
    }
}
