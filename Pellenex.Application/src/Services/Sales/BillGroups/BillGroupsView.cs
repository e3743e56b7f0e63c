/*
 * Immutable snapshot of a sale's bill groups with sale-level totals, status and revision, plus the
 * sale's unallocated items and unallocated payments as separate lists.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Sales.BillGroups;

public sealed record BillGroupsView(
    Guid SaleId,
    string SaleStatus,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal SaleRemaining,
    long SaleRevision,
    IReadOnlyList<BillGroupView> Groups,
    IReadOnlyList<UnallocatedItemView> UnallocatedItems,
    IReadOnlyList<UnallocatedPaymentView> UnallocatedPayments);
