namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Aggregated sales data for a period.
/// </summary>
public sealed record SalesReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    decimal TotalRevenue,
    decimal PreviousRevenue,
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
