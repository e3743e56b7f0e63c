/*
 * Immutable positional records that carry a sale split into bill groups: the sale's totals, each
 * group with its lines and payment ids, and the items and payments not placed in any group.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record BillGroupsViewDto(
    Guid SaleId,
    string SaleStatus,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal SaleRemaining,
    long SaleRevision,
    IReadOnlyList<BillGroupDto> Groups,
    IReadOnlyList<UnallocatedItemDto> UnallocatedItems,
    IReadOnlyList<UnallocatedPaymentDto> UnallocatedPayments);

/// <summary>
/// Payments are referenced only by Guid here, not nested as records.
/// </summary>
public sealed record BillGroupDto(
    Guid Id,
    string Label,
    int? SeatNo,
    int SortOrder,
    string Status,
    decimal Total,
    decimal Paid,
    decimal Remaining,
    DateTime? PaidAtUtc,
    long RowVersion,
    IReadOnlyList<BillGroupItemDto> Items,
    IReadOnlyList<Guid> PaymentIds);

/// <summary>
/// The share is carried as two ints rather than one decimal, so a fraction such as 1/3 keeps its
/// exact value.
/// </summary>
public sealed record BillGroupItemDto(
    Guid SaleItemId,
    int LineNumber,
    string ProductName,
    int? SeatNo,
    int ShareNumerator,
    int ShareDenominator,
    decimal Quantity,
    decimal Net,
    decimal Discount,
    decimal Tax,
    decimal Gross);
