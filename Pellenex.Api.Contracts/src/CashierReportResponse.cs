/*
 * Immutable DTO records that describe a cashier report over a date range in a named time zone.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CashierReportResponse(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<CashierPerfResponse> Cashiers
);

public sealed record CashierPerfResponse(
    string Name,
    int SalesCount,
    decimal Revenue,
    decimal AvgBasket,
    decimal RefundAmount
);
