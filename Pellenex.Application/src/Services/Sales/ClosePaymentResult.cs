/*
 * Immutable result carrying a sale's payment totals, change given, revision and payment
 * identifiers.
 */
namespace Pellenex.Application.Services.Sales;

public sealed record ClosePaymentResult(
    Guid SaleId,
    string Status,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    decimal ChangeGiven,
    long Revision,
    IReadOnlyList<Guid> PaymentIds);
