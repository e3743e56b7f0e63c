namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// One waiter's completed-transaction totals over a window. <see cref="WaiterId"/>
/// is null for the "orphaned" bucket (waiter account deleted since the sale).
/// </summary>
public sealed record WaiterPerformanceRow(
    Guid? WaiterId,
    string WaiterName,
    int SaleCount,
    int GuestCount,
    decimal Revenue,            // gross amounts, refunds excluded
    decimal ServiceChargeAmount,
    decimal CoverAmount,
    decimal RefundAmount,
    decimal NetTotal,
    decimal AverageCheck,
    decimal? PerGuestAverage,   // null when GuestCount = 0 (no per-person revenue)
    int VoidCount,
    decimal VoidAmount,
    int CompCount,
    decimal CompAmount,
    double? AvgSeatedMinutes);  // null when no attributable seating time
