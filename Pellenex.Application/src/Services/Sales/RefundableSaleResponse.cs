using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Lightweight response for the refundable-sale lookups. Carries the sale's id,
/// number, status, grand total, issue time, and item / payment snapshots.
/// </summary>
public sealed record RefundableSaleResponse(
    Guid Id,
    string Number,
    SaleStatus Status,
    decimal GrandTotal,
    DateTime IssuedAtUtc,
    IReadOnlyList<RefundableSaleItemDto> Items,
    IReadOnlyList<RefundableSalePaymentDto> Payments);
