namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Per-waiter sales leaderboard for the window. <see cref="Rows"/> are
/// ranked by net total (highest first); <see cref="Total"/> is the
/// business-wide rollup across every waiter (including the orphan bucket).
/// </summary>
public sealed record WaiterPerformanceReportView(
    DateTime FromUtc,
    DateTime ToUtc,
    string TimezoneId,
    Guid? BranchId,
    WaiterPerformanceRow Total,
    IReadOnlyList<WaiterPerformanceRow> Rows);
