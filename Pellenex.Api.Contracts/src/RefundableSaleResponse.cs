/*
 * Describes a sale with its number, status, total, issue time, items and payments; the SaleStatus
 * type comes from the imported domain namespace.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

public sealed record RefundableSaleResponse(
    Guid Id,
    string Number,
    SaleStatus Status,
    decimal GrandTotal,
    DateTime IssuedAtUtc,
    IReadOnlyList<RefundableSaleItemResponse> Items,
    IReadOnlyList<RefundableSalePaymentResponse> Payments);
