/*
 * Immutable request records for bill group operations: creating groups, splitting a sale item into
 * shares, resetting, paying, and assigning or unassigning payments to groups; most carry an
 * optional RequestId that defaults to null.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateBillGroupsRequest(
    string Mode,
    int? Count = null,
    IReadOnlyList<string>? Labels = null,
    Guid? RequestId = null
);

/// <summary>
/// The share is held as two integers, such as 1 and 3 for a third of the item.
/// </summary>
public sealed record BillGroupShareRequest(Guid BillGroupId, int Numerator, int Denominator);

public sealed record AllocateBillGroupItemRequest(
    Guid SaleItemId,
    IReadOnlyList<BillGroupShareRequest> Shares,
    Guid? RequestId = null
);

public sealed record ResetBillGroupsRequest(Guid? RequestId = null);

public sealed record PayBillGroupRequest(
    IReadOnlyList<PaymentRequest> Payments,
    Guid? RequestId = null
);

public sealed record PaymentAllocationRequest(Guid BillGroupId, decimal Amount);

public sealed record AssignBillGroupPaymentRequest(
    Guid PaymentId,
    IReadOnlyList<PaymentAllocationRequest> Allocations,
    Guid? RequestId = null
);

public sealed record UnassignBillGroupPaymentRequest(Guid PaymentId, Guid? RequestId = null);
