/*
 * Immutable records describe sale lines and payments for bill-group selection, plus a result
 * pairing a payment outcome with a bill-groups view; they hold values only and run no logic.
 */
using System;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>Bir satış kalemi (BillGroup seçimi için).</summary>
public sealed record UnallocatedItemDto(
    Guid SaleItemId,
    int LineNumber,
    string ProductName,
    int? SeatNo,
    decimal LineQuantity,
    decimal LineTotal,
    int RemainingNumerator,
    int RemainingDenominator,
    decimal Quantity,
    decimal Net,
    decimal Discount,
    decimal Tax,
    decimal Gross);

/// <summary>
/// Remaining is not derived from Amount and Allocated here; whoever builds the record sets all
/// three.
/// </summary>
public sealed record UnallocatedPaymentDto(
    Guid PaymentId,
    string Method,
    decimal Amount,
    decimal Allocated,
    decimal Remaining,
    DateTime ReceivedAtUtc);

/// <summary>
/// Holds both objects exactly as passed in.
/// </summary>
public sealed record BillGroupPayResultDto(ClosePaymentResultDto Payment, BillGroupsViewDto View);
