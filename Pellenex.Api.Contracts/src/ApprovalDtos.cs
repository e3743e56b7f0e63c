/*
 * Records pairing an approval request (approver, PIN, capability, optional sale) with the issued
 * token and its UTC expiry.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateApprovalRequest(
    Guid ApproverUserId,
    string Pin,
    string Capability,
    Guid? SaleId = null);

public sealed record CreateApprovalResponse(
    Guid ApprovalId,
    string ApprovalToken,
    DateTime ExpiresAtUtc);
