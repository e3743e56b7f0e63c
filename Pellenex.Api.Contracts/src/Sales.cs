/*
 * Request records for entering a sale manually, with its own UTC time, lines and payments, and for
 * settling payments.
 */
namespace Pellenex.Api.Contracts.Dto;

// ---- Sales / Payments ----
public sealed record ManualSaleEntryRequest(
    DateTime OccurredAtUtc,
    IReadOnlyList<CartLineRequest> Lines,
    IReadOnlyList<PaymentRequest> Payments,
    decimal? CartDiscount = null,
    string? FiscalReceiptNo = null,
    string? Note = null,
    Guid? RequestId = null);

/// <summary>
/// No sale id is carried here, only the payments and an optional RequestId.
/// </summary>
public sealed record SettlePaymentsRequest(
    IReadOnlyList<PaymentRequest> Payments,
    Guid? RequestId = null);
