/*
 * Reads report rows for the current tenant over a UTC window that includes fromUtc and excludes
 * toUtc, optionally narrowed to one branch. Each public method starts from the shared parameters
 * built by Params, adds any extra ones, and passes its SQL to QueryAsync. QueryAsync runs the SQL
 * on the unit of work's connection and inside its transaction, and reads every row before
 * returning. Timing lists come back oldest first. Exception lists come back newest first, and the
 * row id breaks ties in both. The repository keeps no state of its own, so its methods can be
 * called in any order.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions;
using Pellenex.Shared;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ServiceReportRepository : IServiceReportRepository
{
    /// <summary>
    /// The unit of work supplies the connection and the current transaction for every query, and
    /// the tenant context supplies the TenantId that every table and join is filtered on.
    /// </summary>
    private IUnitOfWork _uow;
    private ITenantContext _tenant;
    public ServiceReportRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        this._uow = uow;
        this._tenant = tenant;
    }

    private DynamicParameters Params(DateTime fromUtc, DateTime toUtc, Guid? branchId)
    {
        DynamicParameters dynamicParameters = new DynamicParameters();
        dynamicParameters.Add("TenantId", _tenant.TenantId);
        dynamicParameters.Add("FromUtc", fromUtc);
        dynamicParameters.Add("ToUtc", toUtc);
        dynamicParameters.Add("BranchId", branchId, DbType.Guid);
        return dynamicParameters;
    }

    /// <summary>
    /// Runs the query inside the unit of work's transaction, so it sees that transaction's pending
    /// writes. The Buffered flag loads every row before the list is returned. Cancellation reaches
    /// the command through the CommandDefinition.
    /// </summary>
    private async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, DynamicParameters p, CancellationToken ct)
    {
        DbConnection connection = _uow.Connection;
        var command = new CommandDefinition(sql, p, _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct);
        IEnumerable<T> rows = await connection.QueryAsync<T>(command).ConfigureAwait(continueOnCapturedContext: false);
        return rows.AsList();
    }

    /// <summary>
    /// Returns one row per kitchen ticket item that is not voided. The fired time is the sale
    /// item's fired_at_utc, or the ticket's creation time when that is null, and the window is
    /// applied to this fired time. The ticket-creation range, widened by one day on each side, only
    /// pre-filters rows. With a 10:00–12:00 window on day D, tickets created from D-1 10:00 to D+1
    /// 12:00 are scanned, and then only items fired between 10:00 and 12:00 are kept. The station
    /// is matched on its code, ignoring case, within the sale's branch. The service type falls back
    /// from the ticket to the sale, then to 'DineIn' when a table is attached.
    /// </summary>
    public Task<IReadOnlyList<ServiceItemTimingRow>> ListItemTimingsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, Guid? stationId, CancellationToken ct = default(CancellationToken))
    {
        DynamicParameters param = Params(fromUtc, toUtc, branchId);
        // The Guid type lets a null StationId disable the station filter. When a station is given,
        // items whose code matches no station row drop out, because ks.id is null for them.
        param.Add("StationId", stationId, DbType.Guid);
        return QueryAsync<ServiceItemTimingRow>("""
            SELECT kti.id AS kitchen_item_id, kt.sale_id, kti.product_id, kti.product_name_snapshot AS product_name,
                   kt.station AS station_code, ks.id AS station_id, ks.name AS station_name,
                   COALESCE(si.course_no, kt.course_no) AS course_no,
                   COALESCE(kt.service_type, s.service_type,
                            CASE WHEN s.table_id IS NOT NULL OR kt.table_id IS NOT NULL THEN 'DineIn' END) AS service_type,
                   kt.number AS ticket_number, t.name AS table_name,
                   si.held_at_utc, COALESCE(si.fired_at_utc, kt.created_at_utc) AS fired_at_utc,
                   kti.started_at_utc, kti.ready_at_utc, kti.picked_up_at_utc, kti.delivered_at_utc,
                   kti.picked_up_by, pu.full_name AS picked_up_by_name, kti.delivered_by, du.full_name AS delivered_by_name
            FROM kitchen_ticket_items kti
            JOIN kitchen_tickets kt ON kt.id = kti.ticket_id AND kt.tenant_id = @TenantId AND kt.is_deleted = false
            JOIN sales s ON s.id = kt.sale_id AND s.tenant_id = @TenantId AND s.is_deleted = false
            LEFT JOIN sale_items si ON si.id = kti.sale_item_id AND si.tenant_id = @TenantId
            LEFT JOIN kitchen_stations ks ON ks.tenant_id = @TenantId AND ks.branch_id = s.branch_id
                 AND lower(ks.code) = lower(kt.station) AND ks.is_deleted = false
            LEFT JOIN tables t ON t.id = COALESCE(s.table_id, kt.table_id) AND t.tenant_id = @TenantId
            LEFT JOIN users pu ON pu.id = kti.picked_up_by AND pu.tenant_id = @TenantId
            LEFT JOIN users du ON du.id = kti.delivered_by AND du.tenant_id = @TenantId
            WHERE kti.tenant_id = @TenantId AND kti.is_deleted = false AND kti.status <> 'Voided'
              AND kt.created_at_utc >= @FromUtc - interval '1 day' AND kt.created_at_utc < @ToUtc + interval '1 day'
              AND COALESCE(si.fired_at_utc, kt.created_at_utc) >= @FromUtc
              AND COALESCE(si.fired_at_utc, kt.created_at_utc) < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId)
              AND (CAST(@StationId AS uuid) IS NULL OR ks.id = @StationId)
            ORDER BY fired_at_utc, kti.id;
            """, param, ct);
    }

    /// <summary>
    /// Only visits opened inside the window are returned; a visit opened before fromUtc is left out
    /// even if it closed inside the window. The table and waiter are left-joined, so a missing row
    /// gives a null name instead of dropping the visit.
    /// </summary>
    public Task<IReadOnlyList<TableVisitTimingRow>> ListTableVisitsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<TableVisitTimingRow>("""
            SELECT v.id AS visit_id, v.table_id, t.name AS table_name, v.guest_count, v.status,
                   v.opened_at_utc, v.closed_at_utc, v.waiter_user_id, u.full_name AS waiter_name
            FROM table_visits v
            LEFT JOIN tables t ON t.id = v.table_id AND t.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = v.waiter_user_id AND u.tenant_id = @TenantId
            WHERE v.tenant_id = @TenantId AND v.is_deleted = false
              AND v.opened_at_utc >= @FromUtc AND v.opened_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR v.branch_id = @BranchId)
            ORDER BY v.opened_at_utc, v.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Covers TakeAway and Delivery sales created in the window, excluding voided sales and
    /// cancelled fulfillments. The COALESCE keeps sales whose fulfillment status is null, since a
    /// bare comparison with null would reject them. kitchen_ready_max_utc is the latest item ready
    /// time, but only when every non-voided item has one. For example, with 3 items and 2 ready,
    /// COUNT(*)=3 and COUNT(ready)=2, so the result is null. A sale with no kitchen items also gets
    /// null.
    /// </summary>
    public Task<IReadOnlyList<OrderTimingRow>> ListOrderTimingsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<OrderTimingRow>("""
            SELECT s.id AS sale_id, s.order_no, s.service_type, s.fulfillment_status, s.created_at_utc,
                   s.promised_ready_at_utc, s.fulfillment_updated_at_utc,
                   (SELECT CASE WHEN COUNT(*) > 0 AND COUNT(kti.ready_at_utc) = COUNT(*) THEN MAX(kti.ready_at_utc) END
                    FROM kitchen_ticket_items kti
                    JOIN kitchen_tickets kt ON kt.id = kti.ticket_id AND kt.tenant_id = @TenantId AND kt.is_deleted = false
                    WHERE kt.sale_id = s.id AND kti.tenant_id = @TenantId AND kti.is_deleted = false
                      AND kti.status <> 'Voided') AS kitchen_ready_max_utc
            FROM sales s
            WHERE s.tenant_id = @TenantId AND s.is_deleted = false
              AND s.service_type IN ('TakeAway', 'Delivery')
              AND s.status <> 'Voided' AND COALESCE(s.fulfillment_status, '') <> 'Cancelled'
              AND s.created_at_utc >= @FromUtc AND s.created_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId)
            ORDER BY s.created_at_utc, s.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Lists item adjustments made in the window, newest first, filtered on the adjustment's own
    /// branch_id. Sales and sale items are inner-joined, so an adjustment whose sale or item is not
    /// found for this tenant is left out. Reason, actor and approver are left-joined and may come
    /// back null.
    /// </summary>
    public Task<IReadOnlyList<AdjustmentExceptionRow>> ListAdjustmentsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<AdjustmentExceptionRow>("""
            SELECT a.id AS adjustment_id, a.sale_id, s.number AS sale_number, t.name AS table_name, a.kind,
                   si.product_name_snapshot AS product_name, a.quantity, a.amount, a.reason_code, ar.name AS reason_name,
                   a.reason_text, a.kitchen_stage, a.stock_disposition, a.actor_user_id, au.full_name AS actor_name,
                   a.approved_by, pu.full_name AS approved_by_name, a.created_at_utc
            FROM sale_item_adjustments a
            JOIN sales s ON s.id = a.sale_id AND s.tenant_id = @TenantId
            JOIN sale_items si ON si.id = a.sale_item_id AND si.tenant_id = @TenantId
            LEFT JOIN tables t ON t.id = s.table_id AND t.tenant_id = @TenantId
            LEFT JOIN adjustment_reasons ar ON ar.id = a.reason_id AND ar.tenant_id = @TenantId
            LEFT JOIN users au ON au.id = a.actor_user_id AND au.tenant_id = @TenantId
            LEFT JOIN users pu ON pu.id = a.approved_by AND pu.tenant_id = @TenantId
            WHERE a.tenant_id = @TenantId AND a.is_deleted = false
              AND a.created_at_utc >= @FromUtc AND a.created_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR a.branch_id = @BranchId)
            ORDER BY a.created_at_utc DESC, a.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Returns only approvals that have been used, placed in the window by their use time. The
    /// branch is taken from the left-joined sale. With no branch given, approvals without a sale
    /// appear with a null sale number. With a branch given, those approvals drop out because
    /// s.branch_id is null.
    /// </summary>
    public Task<IReadOnlyList<ApprovalExceptionRow>> ListUsedApprovalsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<ApprovalExceptionRow>("""
            SELECT ap.id AS approval_id, ap.capability, ap.sale_id, s.number AS sale_number,
                   ap.approver_user_id, au.full_name AS approver_name, ap.requested_by, ru.full_name AS requested_by_name,
                   ap.used_at_utc
            FROM action_approvals ap
            LEFT JOIN sales s ON s.id = ap.sale_id AND s.tenant_id = @TenantId
            LEFT JOIN users au ON au.id = ap.approver_user_id AND au.tenant_id = @TenantId
            LEFT JOIN users ru ON ru.id = ap.requested_by AND ru.tenant_id = @TenantId
            WHERE ap.tenant_id = @TenantId AND ap.is_deleted = false AND ap.used_at_utc IS NOT NULL
              AND ap.used_at_utc >= @FromUtc AND ap.used_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId)
            ORDER BY ap.used_at_utc DESC, ap.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// A print job counts as a reprint when reprint_of is set. The ticket number is filled only
    /// when source_id matches a kitchen ticket, and is null for other kinds of job.
    /// </summary>
    public Task<IReadOnlyList<ReprintExceptionRow>> ListReprintsAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<ReprintExceptionRow>("""
            SELECT pj.id AS print_job_id, pj.kind, pj.station_code, kt.number AS ticket_number,
                   pj.reprint_reason AS reason, pj.copy_number, pj.created_by, u.full_name AS created_by_name,
                   pj.created_at_utc
            FROM print_jobs pj
            LEFT JOIN kitchen_tickets kt ON kt.id = pj.source_id AND kt.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = pj.created_by AND u.tenant_id = @TenantId
            WHERE pj.tenant_id = @TenantId AND pj.is_deleted = false AND pj.reprint_of IS NOT NULL
              AND pj.created_at_utc >= @FromUtc AND pj.created_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR pj.branch_id = @BranchId)
            ORDER BY pj.created_at_utc DESC, pj.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Lists cash drawer opening events in the window, newest first. The user and terminal names
    /// are left-joined, so either may be null.
    /// </summary>
    public Task<IReadOnlyList<DrawerOpenRow>> ListDrawerOpensAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        return QueryAsync<DrawerOpenRow>("""
            SELECT d.id, d.opened_at_utc, d.reason, d.note, d.user_id, u.full_name AS user_name, t.name AS terminal_name
            FROM cash_drawer_events d
            LEFT JOIN users u ON u.id = d.user_id AND u.tenant_id = @TenantId
            LEFT JOIN terminals t ON t.id = d.terminal_id AND t.tenant_id = @TenantId
            WHERE d.tenant_id = @TenantId AND d.is_deleted = false
              AND d.opened_at_utc >= @FromUtc AND d.opened_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR d.branch_id = @BranchId)
            ORDER BY d.opened_at_utc DESC, d.id;
            """, Params(fromUtc, toUtc, branchId), ct);
    }

    /// <summary>
    /// Finds sale items on non-voided sales created in the window whose price differs from the list
    /// price. Complimentary items, the misc product and the service-charge and cover products are
    /// skipped. An item that stores list_unit_price is reported only when price_overridden is set.
    /// An item without it is reported only when no valid price row, on any price list, equals the
    /// charged base price. Its list_price is then estimated from the default list's latest valid
    /// price, and is_estimated is true. Example: an item charged 12, with a valid price of 10 on
    /// the default list only, is reported with list_price 10. If another list also has a valid
    /// price of 12, it is not reported.
    /// </summary>
    public Task<IReadOnlyList<PriceOverrideRow>> ListPriceOverridesAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default(CancellationToken))
    {
        DynamicParameters param = Params(fromUtc, toUtc, branchId);
        param.Add("MiscProductId", WellKnownIds.MiscProduct, DbType.Guid);
        // The SQL compares against this array with = ANY. Excluding one more system product
        // therefore only needs one more element here.
        param.Add("SystemProductIds", new Guid[2] { WellKnownIds.ServiceChargeProduct, WellKnownIds.CoverProduct });
        return QueryAsync<PriceOverrideRow>("""
            SELECT si.id AS sale_item_id, si.sale_id, s.number AS sale_number, si.product_name_snapshot AS product_name,
                   si.quantity, COALESCE(si.base_unit_price, si.unit_price) AS unit_price,
                   COALESCE(si.list_unit_price,
                   (SELECT pr.amount FROM prices pr
                    JOIN price_lists pl ON pl.id = pr.price_list_id AND pl.tenant_id = @TenantId
                         AND pl.is_default = true AND pl.is_deleted = false
                    WHERE pr.tenant_id = @TenantId AND pr.product_id = si.product_id AND pr.is_deleted = false
                      AND pr.valid_from_utc <= si.created_at_utc
                      AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > si.created_at_utc)
                    ORDER BY pr.valid_from_utc DESC LIMIT 1)) AS list_price,
                   (si.list_unit_price IS NULL) AS is_estimated,
                   s.cashier_id, u.full_name AS cashier_name, si.created_at_utc
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id AND s.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = s.cashier_id AND u.tenant_id = @TenantId
            WHERE si.tenant_id = @TenantId AND si.is_deleted = false AND s.is_deleted = false
              AND s.status <> 'Voided' AND si.is_complimentary = false AND si.product_id <> @MiscProductId
              AND NOT (si.product_id = ANY(@SystemProductIds))
              AND s.created_at_utc >= @FromUtc AND s.created_at_utc < @ToUtc
              AND (CAST(@BranchId AS uuid) IS NULL OR s.branch_id = @BranchId)
              AND (
                  (si.list_unit_price IS NOT NULL AND si.price_overridden = true)
                  OR (si.list_unit_price IS NULL AND NOT EXISTS (
                      SELECT 1 FROM prices pr
                      WHERE pr.tenant_id = @TenantId AND pr.product_id = si.product_id AND pr.is_deleted = false
                        AND pr.amount = COALESCE(si.base_unit_price, si.unit_price)
                        AND pr.valid_from_utc <= si.created_at_utc
                        AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > si.created_at_utc))))
            ORDER BY si.created_at_utc DESC, si.id;
            """, param, ct);
    }
}
