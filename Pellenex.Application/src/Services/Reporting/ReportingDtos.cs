/*
 * Immutable records holding one day's sales report figures, with per-hour buckets and top-product
 * rows nested as read-only lists.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record DailyReportDto(
    DateOnly Date,
    string TimezoneId,
    decimal TotalRevenue,
    decimal YesterdayRevenue,
    decimal AvgBasket,
    int SalesCount,
    int OpenTableCount,
    decimal PendingTableRevenue,
    decimal CreditOutstanding,
    int CreditCustomerCount,
    decimal CashSplit,
    decimal CardSplit,
    decimal CreditSplit,
    IReadOnlyList<HourBucketDto> Hourly,
    IReadOnlyList<TopProductDto> TopProducts);

/// <summary>
/// One hourly slice of revenue and sale count, keyed by an integer hour.
/// </summary>
public sealed record HourBucketDto(int Hour, decimal Revenue, int Sales);

/// <summary>
/// Quantity is a decimal rather than an int, so fractional amounts can be carried.
/// </summary>
public sealed record TopProductDto(string Name, decimal Quantity, decimal Revenue);
