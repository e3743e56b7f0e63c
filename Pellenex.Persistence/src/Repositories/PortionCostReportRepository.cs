/*
 * Reads the raw rows a portion cost report is built from, always through the unit of work's
 * connection and transaction and always scoped to the current tenant. Nothing is written. Paid
 * sale lines and consumed voids are selected by a time window, and sale lines can instead be
 * selected by cash session. The void-quantity and stock-movement lookups take explicit id sets and
 * return an empty array without querying when a set is empty. Every result is materialised with
 * AsList, so callers get a filled list rather than a deferred sequence.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <see cref="IPortionCostReportRepository"/> uygulaması: porsiyon maliyet raporu için ödenmiş satış satırları, satışa bağlı fire,
/// tüketilmiş iptal miktarları ve belge stok hareketleri. Her sorgu <c>tenant_id</c> ile süzülür.
/// Porsiyon hesabı hizmettedir; burada yalnızca satırlar çekilir.
/// </summary>
internal sealed class PortionCostReportRepository : IPortionCostReportRepository
{
    /// <summary>
    /// Every command is enlisted in uow.Transaction, so these reads run inside whatever transaction
    /// the unit of work currently holds.
    /// </summary>
    private readonly IUnitOfWork uow;
    private readonly ITenantContext tenant;

    public PortionCostReportRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        this.uow = uow;
        this.tenant = tenant;
    }

    /// <summary>
    /// The window is half-open: a sale at exactly toUtc is excluded and one at fromUtc is included.
    /// Complimentary lines are returned with their flag, not filtered out. The LEFT JOIN keeps
    /// lines whose product row is missing, with current_last_purchase_price null. Ordering by
    /// product_id then id keeps each product's lines contiguous.
    /// </summary>
    public async Task<IReadOnlyList<PortionSaleLineRow>> ListPaidSaleLinesAsync(DateTime fromUtc, DateTime toUtc, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Kapsam: tarih aralığı ya da, cashSessionId verilirse, o kasa oturumunun satışları.
        var saleScope = cashSessionId.HasValue
            ? ShiftScopeSql.Sale("@CashSessionId")
            : "s.created_at_utc >= @FromUtc AND s.created_at_utc < @ToUtc";
        // net = line_total - tax_amount
        var sql = $"""
            SELECT si.id AS sale_item_id, si.product_id, si.product_name_snapshot AS product_name, si.quantity,
                   (si.line_total - si.tax_amount) AS net_amount, si.is_complimentary, si.consumption_policy, si.recipe_id,
                   p.last_purchase_price AS current_last_purchase_price, si.split_from_sale_item_id
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id
            LEFT JOIN products p ON p.id = si.product_id AND p.tenant_id = @TenantId
            WHERE s.tenant_id = @TenantId AND si.tenant_id = @TenantId
              AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
              AND {saleScope}
            ORDER BY si.product_id, si.id;
            """;
        // CashSessionId may be null here. The SQL only references it when saleScope was built from
        // ShiftScopeSql.Sale, which happens only when a session was given.
        var rows = await uow.Connection.QueryAsync<PortionSaleLineRow>(new CommandDefinition(
            sql, new { tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc, CashSessionId = cashSessionId }, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Only voids whose stock was marked Consumed are returned, windowed by the adjustment's own
    /// created_at_utc rather than the sale's date, and without any check on the sale's status.
    /// item_quantity becomes 0 when the sale line is soft-deleted. For example, a void of 2 on a
    /// deleted line of 3 reports quantity 2 and item_quantity 0. Rows come back in chronological
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<SaleLinkedWasteRow>> ListSaleLinkedWasteAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        const string Sql =
            """
            SELECT a.id AS adjustment_id, a.sale_item_id, si.product_id, si.product_name_snapshot AS product_name,
                   a.quantity, a.reason_code,
                   CASE WHEN si.is_deleted THEN 0::numeric ELSE si.quantity END AS item_quantity,
                   si.consumption_policy, si.recipe_id, p.last_purchase_price AS current_last_purchase_price,
                   a.created_at_utc, si.split_from_sale_item_id
            FROM sale_item_adjustments a
            JOIN sale_items si ON si.id = a.sale_item_id
            LEFT JOIN products p ON p.id = si.product_id AND p.tenant_id = @TenantId
            WHERE a.tenant_id = @TenantId AND si.tenant_id = @TenantId AND a.is_deleted = false
              AND a.kind = 'Void' AND a.stock_disposition = 'Consumed'
              AND a.created_at_utc >= @FromUtc AND a.created_at_utc < @ToUtc
            ORDER BY a.created_at_utc, a.id;
            """;
        var rows = await uow.Connection.QueryAsync<SaleLinkedWasteRow>(new CommandDefinition(
            Sql, new { tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    public async Task<IReadOnlyList<ConsumedVoidQuantityRow>> ListConsumedVoidQuantitiesAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default)
    {
        // Returning early avoids a round-trip and never sends an empty array to ANY.
        if (saleItemIds.Count == 0) return Array.Empty<ConsumedVoidQuantityRow>(); // boş listede sorgu atlanır
        // Consumed voids are summed per sale item. Ids with no matching voids produce no row at
        // all rather than a zero, so callers must treat absence as 0. Repeated ids in the input
        // match the same rows once and do not double the sum.
        const string Sql =
            """
            SELECT a.sale_item_id, SUM(a.quantity)::numeric AS quantity
            FROM sale_item_adjustments a
            WHERE a.tenant_id = @TenantId AND a.is_deleted = false AND a.kind = 'Void'
              AND a.stock_disposition = 'Consumed' AND a.sale_item_id = ANY(@Ids)
            GROUP BY a.sale_item_id;
            """;
        var rows = await uow.Connection.QueryAsync<ConsumedVoidQuantityRow>(new CommandDefinition(
            Sql, new { tenant.TenantId, Ids = saleItemIds.ToArray() }, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Returns the stock movements of the given documents of one reference type. A movement whose
    /// product row is missing still appears, with product_name ''. Ordering by document, then type
    /// descending, then product name and id keeps each document's movements together in a stable
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<StockDocumentMovementRow>> ListDocumentMovementsAsync(
        string refDocumentType, IReadOnlyCollection<Guid> documentIds, CancellationToken ct = default)
    {
        if (documentIds.Count == 0) return Array.Empty<StockDocumentMovementRow>(); // boş listede sorgu atlanır
        var p = new DynamicParameters();
        p.Add("TenantId", tenant.TenantId);
        // RefType is bound explicitly as a string parameter, alongside the tenant and the id
        // array.
        p.Add("RefType", refDocumentType, System.Data.DbType.String);
        p.Add("Ids", documentIds.ToArray());
        const string Sql =
            """
            SELECT sm.ref_document_id, sm.product_id, COALESCE(pr.name, '') AS product_name, sm.type, sm.quantity, sm.unit_cost
            FROM stock_movements sm
            LEFT JOIN products pr ON pr.id = sm.product_id AND pr.tenant_id = @TenantId
            WHERE sm.tenant_id = @TenantId AND sm.is_deleted = false
              AND sm.ref_document_type = @RefType AND sm.ref_document_id = ANY(@Ids)
            ORDER BY sm.ref_document_id, sm.type DESC, pr.name, sm.id;
            """;
        var rows = await uow.Connection.QueryAsync<StockDocumentMovementRow>(new CommandDefinition(
            Sql, p, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }
}
