/*
 * Backs the takeaway and delivery dispatch board. It reads order rows through one shared
 * projection, allocates per-day order numbers and saves fulfillment changes with an outbox entry.
 * The three list and get queries append their own WHERE and ORDER BY clauses to that projection.
 * That keeps every OrderQueueRow mapped through the same column aliases. All statements run on the
 * unit of work's connection and transaction and filter by the current tenant.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Dispatch-board queries and order-number allocation.
/// </summary>
internal sealed class SaleOrderRepository(
    IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock) : ISaleOrderRepository
{
    /// <summary>
    /// AllItemsServed is true only when the sale has at least one non-voided kitchen item on a live
    /// ticket and every such item is Served. No non-deleted sale item may be Held. A sale with no
    /// kitchen items therefore yields false. HeldItemCount counts those Held sale items. The
    /// courier join is LEFT so orders without a courier still appear, with a null CourierName.
    /// </summary>
    private const string RowSelect = """

SELECT
  s.id                          AS SaleId,
  s.branch_id                   AS BranchId,
  s.number                      AS Number,
  s.order_no                    AS OrderNo,
  s.service_type                AS ServiceType,
  s.fulfillment_status          AS FulfillmentStatus,
  s.payment_timing              AS PaymentTiming,
  s.promised_ready_at_utc       AS PromisedReadyAtUtc,
  s.created_at_utc              AS CreatedAtUtc,
  s.fulfillment_updated_at_utc  AS FulfillmentUpdatedAtUtc,
  s.courier_id                  AS CourierId,
  co.name                       AS CourierName,
  s.dispatched_at_utc           AS DispatchedAtUtc,
  s.delivered_at_utc            AS DeliveredAtUtc,
  s.customer_id                 AS CustomerId,
  s.customer_name               AS CustomerName,
  s.customer_phone              AS CustomerPhone,
  s.delivery_address            AS DeliveryAddress,
  s.delivery_note               AS DeliveryNote,
  s.note                        AS Note,
  s.grand_total                 AS GrandTotal,
  s.paid_total                  AS PaidTotal,
  s.status                      AS SaleStatus,
  s.external_source             AS ExternalSource,
  (EXISTS (SELECT 1 FROM kitchen_ticket_items kti JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
            WHERE kt.sale_id = s.id AND kt.is_deleted = false AND kti.is_deleted = false AND kti.status <> 'Voided')
   AND NOT EXISTS (SELECT 1 FROM kitchen_ticket_items kti JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
            WHERE kt.sale_id = s.id AND kt.is_deleted = false AND kti.is_deleted = false
              AND kti.status NOT IN ('Voided', 'Served'))
   AND NOT EXISTS (SELECT 1 FROM sale_items hi
            WHERE hi.sale_id = s.id AND hi.prep_state = 'Held' AND hi.is_deleted = false)) AS AllItemsServed,
  (SELECT COUNT(*)::int FROM sale_items hi
     WHERE hi.sale_id = s.id AND hi.prep_state = 'Held' AND hi.is_deleted = false) AS HeldItemCount
FROM sales s
LEFT JOIN couriers co ON co.id = s.courier_id
""";

    /// <summary>
    /// Allocates the next order number for a tenant, branch and business date with a single upsert.
    /// The first call for a date inserts last_no = 1 and returns 1. Each later call increments the
    /// existing row and returns the new value, e.g. 2 and then 3. A new date starts again at 1.
    /// </summary>
    public async Task<int> NextOrderNoAsync(Guid branchId, DateOnly businessDate, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("TenantId", tenant.TenantId);
        p.Add("BranchId", branchId);
        // Passed as a date at midnight so it matches the business_date key used by ON CONFLICT.
        p.Add("BusinessDate", businessDate.ToDateTime(TimeOnly.MinValue), System.Data.DbType.Date);

        const string Sql = """

INSERT INTO sale_order_counters (tenant_id, branch_id, business_date, last_no)
VALUES (@TenantId, @BranchId, @BusinessDate, 1)
ON CONFLICT (tenant_id, branch_id, business_date)
DO UPDATE SET last_no = sale_order_counters.last_no + 1
RETURNING last_no;
""";
        return await uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            Sql, p, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task UpdateFulfillmentAsync(Sale sale, CancellationToken ct = default)
    {
        // Sets the timestamp on the entity itself before building parameters, so the stored row
        // and the outbox payload carry the same value.
        sale.UpdatedAtUtc = clock.UtcNow;
        var p = new DynamicParameters();
        p.Add("FulfillmentStatus", sale.FulfillmentStatus, System.Data.DbType.String);
        p.Add("FulfillmentUpdatedAtUtc", sale.FulfillmentUpdatedAtUtc);
        p.Add("CourierId", sale.CourierId);
        p.Add("DispatchedAtUtc", sale.DispatchedAtUtc);
        p.Add("DeliveredAtUtc", sale.DeliveredAtUtc);
        p.Add("UpdatedAtUtc", sale.UpdatedAtUtc);
        p.Add("UpdatedBy", sale.UpdatedBy);
        p.Add("Id", sale.Id);
        p.Add("TenantId", tenant.TenantId);

        const string Sql = """

UPDATE sales SET
  fulfillment_status = @FulfillmentStatus,
  fulfillment_updated_at_utc = @FulfillmentUpdatedAtUtc,
  courier_id = @CourierId,
  dispatched_at_utc = @DispatchedAtUtc,
  delivered_at_utc = @DeliveredAtUtc,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;
""";
        await uow.Connection.ExecuteAsync(
            new CommandDefinition(Sql, p, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await outbox.EnqueueAsync("sales", sale.Id, "update",
            OutboxJson.Serialize(sale), ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<OrderQueueRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default)
    {
        // Rows with a promised ready time come first, earliest first, followed by those without
        // one. Ties are broken by creation time and then order number, which keeps the order
        // stable.
        const string Sql = RowSelect + """

WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.is_deleted = false
  AND s.table_id IS NULL
  AND s.service_type IN ('TakeAway', 'Delivery')
  AND s.fulfillment_status IN ('Preparing', 'Ready', 'OutForDelivery')
  AND s.status <> 'Voided'
ORDER BY s.promised_ready_at_utc NULLS LAST, s.created_at_utc, s.order_no;
""";
        return (await uow.Connection.QueryAsync<OrderQueueRow>(new CommandDefinition(
                Sql, new { tenant.TenantId, BranchId = branchId },
                uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>
    /// Applies no fulfillment-status or branch filter, so a single takeaway or delivery order can
    /// be fetched in any state. The result is null when nothing matches.
    /// </summary>
    public async Task<OrderQueueRow?> GetRowAsync(Guid saleId, CancellationToken ct = default)
    {
        const string Sql = RowSelect + """

WHERE s.id = @Id AND s.tenant_id = @TenantId AND s.is_deleted = false
  AND s.service_type IN ('TakeAway', 'Delivery');
""";
        return await uow.Connection.QuerySingleOrDefaultAsync<OrderQueueRow>(new CommandDefinition(
            Sql, new { Id = saleId, tenant.TenantId }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<OrderQueueRow>> ListCourierOrdersAsync(
        Guid branchId, DateTime startUtc, DateTime endUtc, CancellationToken ct = default)
    {
        // Orders still out for delivery are always included. Completed ones appear only if
        // delivered within the half-open window [startUtc, endUtc), so a delivery stamped exactly
        // at endUtc falls into the next window.
        const string Sql = RowSelect + """

WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.is_deleted = false
  AND s.table_id IS NULL AND s.service_type = 'Delivery' AND s.courier_id IS NOT NULL
  AND s.status <> 'Voided'
  AND (s.fulfillment_status = 'OutForDelivery'
       OR (s.fulfillment_status = 'Completed' AND s.delivered_at_utc >= @StartUtc AND s.delivered_at_utc < @EndUtc))
ORDER BY s.dispatched_at_utc NULLS LAST, s.created_at_utc, s.order_no;
""";
        return (await uow.Connection.QueryAsync<OrderQueueRow>(new CommandDefinition(Sql,
            new { tenant.TenantId, BranchId = branchId, StartUtc = startUtc, EndUtc = endUtc },
            uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }
}
