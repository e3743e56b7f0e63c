/*
 * Holds a cashier report: its date range, time zone, and each cashier's sales count, revenue,
 * average basket and refunds.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record CashierReportDto(
    DateOnly FromDate, DateOnly ToDate, string TimezoneId,
    IReadOnlyList<CashierPerfDto> Cashiers);

public sealed record CashierPerfDto(string Name, int SalesCount, decimal Revenue, decimal AvgBasket, decimal RefundAmount);
