/*
 * Produces the raw rows behind waiter earnings reports from three read-only queries. Each query is
 * limited to one tenant, a UTC range that includes its start and excludes its end, and an optional
 * branch. All three build their parameters with Params and run through QueryAsync on the unit of
 * work's connection and transaction. Sales and adjustments are credited to the waiter of the
 * sale's latest table visit, falling back to the sale's creator and then its cashier. They are
 * filtered by the sale's creation time, while closed visits are filtered by their closing time.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Garson hakediş raporu ham verisi.</summary>
internal sealed class WaiterReportRepository : IWaiterReportRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public WaiterReportRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    private DynamicParameters Params(DateTime fromUtc, DateTime toUtc, Guid? branchId)
    {
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId);
        p.Add("FromUtc", fromUtc);
        p.Add("ToUtc", toUtc);
        p.Add("BranchId", branchId, DbType.Guid);
        return p;
    }

    /// <summary>
    /// Materialises the Dapper result into a list, which is empty when nothing matches.
    /// </summary>
    private async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, DynamicParameters p, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<T>(
            new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Returns one row per paid sale that has a table. Line totals are split by the product's
    /// system_kind: lines with no kind count as revenue, while ServiceCharge and Cover lines go to
    /// their own columns. For example, lines of 100, 10 (ServiceCharge) and 5 (Cover) give 100, 10
    /// and 5. Lines whose product row is missing also count as revenue, and a sale without items
    /// gives zeros. Refunds are summed in a subquery, so the item join cannot multiply them.
    /// </summary>
    public Task<IReadOnlyList<WaiterSaleRow>> ListPaidTableSalesAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default)
    {
        // Aralık satışın oluşturulma anına göre: başlangıç dahil, bitiş hariç.
        const string sql = @"SELECT s.id AS sale_id,
       COALESCE(v.waiter_user_id, s.created_by, s.cashier_id) AS waiter_id,
       u.full_name AS waiter_name,
       v.guest_count, v.opened_at_utc AS visit_opened_at_utc, v.closed_at_utc AS visit_closed_at_utc,
       COALESCE(SUM(si.line_total) FILTER (WHERE p.system_kind IS NULL), 0) AS revenue,
       COALESCE(SUM(si.line_total) FILTER (WHERE p.system_kind = 'ServiceCharge'), 0) AS service_charge_amount,
       COALESCE(SUM(si.line_total) FILTER (WHERE p.system_kind = 'Cover'), 0) AS cover_amount,
       COALESCE((SELECT SUM(r.grand_total) FROM refunds r
                 WHERE r.original_sale_id = s.id AND r.is_deleted = false AND r.tenant_id = @TenantId), 0) AS refund_amount
FROM sales s
LEFT JOIN LATERAL (
    SELECT tv.waiter_user_id, tv.guest_count, tv.opened_at_utc, tv.closed_at_utc
    FROM table_visits tv
    WHERE tv.sale_id = s.id AND tv.tenant_id = @TenantId AND tv.is_deleted = false
    ORDER BY tv.opened_at_utc DESC, tv.id LIMIT 1) v ON true
LEFT JOIN sale_items si ON si.sale_id = s.id AND si.tenant_id = @TenantId AND si.is_deleted = false
LEFT JOIN products p ON p.id = si.product_id AND p.tenant_id = @TenantId
LEFT JOIN users u ON u.id = COALESCE(v.waiter_user_id, s.created_by, s.cashier_id) AND u.tenant_id = @TenantId
WHERE s.tenant_id = @TenantId AND s.is_deleted = false AND s.status = 'Paid' AND s.table_id IS NOT NULL
  AND s.created_at_utc >= @FromUtc AND s.created_at_utc < @ToUtc
  AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId)
GROUP BY s.id, v.waiter_user_id, v.guest_count, v.opened_at_utc, v.closed_at_utc, u.full_name
ORDER BY s.created_at_utc, s.id;";
        return QueryAsync<WaiterSaleRow>(sql, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Returns one unsummed row per live Void or Comp adjustment on table sales of any status
    /// created in the range. The adjustment's own time plays no part. Adjustments on deleted sales
    /// drop out through the inner join to sales.
    /// </summary>
    public Task<IReadOnlyList<WaiterAdjustmentRow>> ListAdjustmentsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default)
    {
        const string sql = @"SELECT COALESCE(v.waiter_user_id, s.created_by, s.cashier_id) AS waiter_id,
       u.full_name AS waiter_name, a.kind, a.quantity, a.amount
FROM sale_item_adjustments a
JOIN sales s ON s.id = a.sale_id AND s.tenant_id = @TenantId AND s.is_deleted = false
LEFT JOIN LATERAL (
    SELECT tv.waiter_user_id FROM table_visits tv
    WHERE tv.sale_id = s.id AND tv.tenant_id = @TenantId AND tv.is_deleted = false
    ORDER BY tv.opened_at_utc DESC, tv.id LIMIT 1) v ON true
LEFT JOIN users u ON u.id = COALESCE(v.waiter_user_id, s.created_by, s.cashier_id) AND u.tenant_id = @TenantId
WHERE a.tenant_id = @TenantId AND a.is_deleted = false AND a.kind IN ('Void', 'Comp')
  AND s.table_id IS NOT NULL
  AND s.created_at_utc >= @FromUtc AND s.created_at_utc < @ToUtc
  AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId);";
        return QueryAsync<WaiterAdjustmentRow>(sql, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Returns only visits with status Closed, ranged by closing time. A visit whose table row is
    /// missing is still returned, with empty table name and section.
    /// </summary>
    public Task<IReadOnlyList<TableTurnoverRow>> ListClosedVisitsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default)
    {
        const string sql = @"SELECT v.id AS visit_id, v.table_id, t.name AS table_name, t.section, v.guest_count,
       v.opened_at_utc, v.closed_at_utc
FROM table_visits v
LEFT JOIN tables t ON t.id = v.table_id AND t.tenant_id = @TenantId
WHERE v.tenant_id = @TenantId AND v.is_deleted = false AND v.status = 'Closed'
  AND v.closed_at_utc >= @FromUtc AND v.closed_at_utc < @ToUtc
  AND (CAST(@BranchId AS uuid) IS NULL OR v.branch_id = @BranchId)
ORDER BY v.closed_at_utc, v.id;";
        return QueryAsync<TableTurnoverRow>(sql, Params(fromUtc, toUtc, branchId), ct);
    }
}
