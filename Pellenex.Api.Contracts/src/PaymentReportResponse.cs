/*
 * Immutable DTO holding payment-method rows, refund figures and net revenue over a date range.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record PaymentReportResponse(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<PaymentMethodResponse> Methods,
    int RefundCount,
    decimal RefundTotal,
    decimal NetRevenue
);
