/*
 * Response record for a sales report over a date range in a named timezone, holding revenue
 * totals, counts, payment splits, hourly buckets and top products.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record SalesReportResponse(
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
    IReadOnlyList<HourBucketResponse> Hourly,
    IReadOnlyList<TopProductResponse> TopProducts);
