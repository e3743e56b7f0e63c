/*
 * Immutable request and response records for the fiscal sale endpoints: preparing a full cart,
 * preparing a close or partial payment of a sale, and closing a remaining balance. Omitted
 * optional values default to null or zero.
 */
using Pellenex.Api.Contracts.Dto;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Fiscal compose endpoint request DTO'ları.
/// </summary>
public sealed record FiscalPrepareRequest(
    IReadOnlyList<CartLineRequest> Lines,
    IReadOnlyList<PaymentRequest> Payments,
    decimal CartDiscount = 0m,
    string? Note = null,
    Guid? PriceListId = null,
    Guid? RetryTransactionId = null);

/// <summary>
/// PaymentBillGroupIds may be null, and each of its entries may also be null.
/// </summary>
public sealed record FiscalSaleClosePrepareRequest(
    IReadOnlyList<PaymentRequest> Payments,
    Guid? RetryTransactionId = null,
    IReadOnlyList<Guid?>? PaymentBillGroupIds = null);

public sealed record FiscalSalePartialPrepareRequest(
    IReadOnlyList<PaymentRequest> Payments,
    Guid? BillGroupId = null,
    Guid? RetryTransactionId = null);

/// <summary>
/// Both Reason and Payments are nullable.
/// </summary>
public sealed record FiscalCloseRemainingBody(
    string? Reason,
    IReadOnlyList<PaymentRequest>? Payments);

/// <summary>
/// Carries the sale status and totals together with an audit identifier.
/// </summary>
public sealed record FiscalCloseRemainingResponse(
    Guid SaleId,
    string Status,
    decimal GrandTotal,
    decimal PaidTotal,
    Guid AuditId);
