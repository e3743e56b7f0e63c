/*
 * Declares the asynchronous read contract for reports: shift, daily, hourly, product, category,
 * stock, refund, tax, branch, payment, cashier, low-stock and dashboard figures. Most methods take
 * optional branch and cash-session filters that default to null, and every method accepts an
 * optional CancellationToken.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Rapor okumaları (Z raporu, gün sonu, pano, satış/ürün/kasiyer raporları). Tarih sınırları UTC ve
/// yarı açıktır: başlangıç dahil, bitiş hariç. cashSessionId verilince pencere o vardiyadır.
/// </summary>
public interface IReportingRepository
{
    /// <summary>
    /// Keyed only by the session id, with no date window.
    /// </summary>
    Task<ShiftAggregate> GetShiftAggregateAsync(Guid sessionId, CancellationToken ct = default);
    Task<DailyAggregate> GetDailyAggregateAsync(DateTime dayStartUtc, DateTime dayEndUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    /// <summary>
    /// Takes an IANA time-zone id alongside the UTC bounds.
    /// </summary>
    Task<IReadOnlyList<HourBucket>> GetHourlyAggregateAsync(DateTime dayStartUtc, DateTime dayEndUtc, string ianaTz, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<TopProduct>> GetTopProductsAsync(DateTime dayStartUtc, DateTime dayEndUtc, int topN, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<ProductSalesRow>> GetProductSalesAsync(DateTime startUtc, DateTime endUtc, int limit, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    /// <summary>
    /// minTogetherCount and limit are both required. A null productId leaves the product filter
    /// unset.
    /// </summary>
    Task<IReadOnlyList<ProductCorrelationRow>> GetProductCorrelationsAsync(DateTime startUtc, DateTime endUtc, int limit, int minTogetherCount, Guid? productId = null, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<CategorySalesRow>> GetCategorySalesAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    /// <summary>
    /// Filters by product and branch but not by cash session. limit defaults to 500 when omitted.
    /// </summary>
    Task<IReadOnlyList<StockMovementReportRow>> GetStockMovementsAsync(DateTime startUtc, DateTime endUtc, Guid? productId = null, Guid? branchId = null, int limit = 500, CancellationToken ct = default);
    /// <summary>
    /// branchId and terminalId have no defaults, so every caller must pass them, even as null.
    /// </summary>
    Task<EndOfDayData> GetEndOfDayAsync(DateTime startUtc, DateTime endUtc, Guid? branchId, Guid? terminalId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the dashboard variant below, this takes no branch or cash-session filter.
    /// </summary>
    Task<RefundSummary> GetRefundSummaryAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct = default);
    Task<RefundSummary> GetDashboardRefundSummaryAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    /// <summary>
    /// businessDayStartMinutes defaults to 0. For example, 360 would be six hours in minutes.
    /// </summary>
    Task<IReadOnlyList<DashboardDailyRevenueRow>> GetDashboardDailyRevenueAsync(DateTime startUtc, DateTime endUtc, string timezoneId, Guid? branchId = null, int businessDayStartMinutes = 0, CancellationToken ct = default);
    /// <summary>
    /// Uses calendar DateOnly bounds, not the UTC range the other reads take.
    /// </summary>
    Task<IReadOnlyList<DashboardDuePaymentRow>> GetDashboardDuePaymentsAsync(DateOnly today, DateOnly throughDate, Guid? branchId = null, CancellationToken ct = default);
    /// <summary>
    /// Has no date window. It is bounded only by limit and the optional branch.
    /// </summary>
    Task<IReadOnlyList<DashboardRecentSaleRow>> GetDashboardRecentSalesAsync(int limit, Guid? branchId = null, CancellationToken ct = default);
    Task<IReadOnlyList<TaxRateRow>> GetTaxBreakdownAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<BranchSalesRow>> GetBranchSalesSummaryAsync(DateTime startUtc, DateTime endUtc, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<PaymentMethodRow>> GetPaymentBreakdownAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    Task<IReadOnlyList<CashierPerfRow>> GetCashierPerformanceAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default);
    /// <summary>
    /// Low-stock reads take no date range, only an optional branch.
    /// </summary>
    Task<IReadOnlyList<LowStockRow>> GetLowStockAsync(Guid? branchId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns a count for the same optional branch filter that GetLowStockAsync takes.
    /// </summary>
    Task<int> CountLowStockAsync(Guid? branchId = null, CancellationToken ct = default);
    Task<IReadOnlyList<ShiftListRow>> ListShiftsAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashierId = null, CancellationToken ct = default);
}
