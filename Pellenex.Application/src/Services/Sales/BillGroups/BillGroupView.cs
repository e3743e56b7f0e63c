/*
 * Immutable snapshot of one bill group: label, optional seat number, sort order, status, money
 * totals, paid time, row version, items and linked payment ids.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Sales.BillGroups;

public sealed record BillGroupView(
    Guid Id,
    string Label,
    short? SeatNo,
    int SortOrder,
    string Status,
    decimal Total,
    decimal Paid,
    decimal Remaining,
    DateTime? PaidAtUtc,
    long RowVersion,
    IReadOnlyList<BillGroupItemView> Items,
    IReadOnlyList<Guid> PaymentIds);
