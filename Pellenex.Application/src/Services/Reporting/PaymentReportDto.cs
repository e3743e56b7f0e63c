/*
 * Holds a payment report: its date range, time zone, amount and count per payment method, refund
 * totals and net revenue.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record PaymentReportDto(
    DateOnly FromDate, DateOnly ToDate, string TimezoneId,
    IReadOnlyList<PaymentMethodDto> Methods,
    int RefundCount, decimal RefundTotal, decimal NetRevenue);

public sealed record PaymentMethodDto(string Method, decimal Amount, int Count);
