/*
 * Declares per-branch sync keys: issue, revoke, verify a presented key, and list credential info;
 * revoke and verify return bool results.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncBranchCredentialStore
{
    Task<SyncBranchKeyIssued> IssueAsync(Guid branchId, Guid? issuedBy, CancellationToken ct = default);

    Task<bool> RevokeAsync(Guid branchId, Guid? revokedBy, CancellationToken ct = default);

    Task<bool> VerifyAsync(Guid branchId, string key, CancellationToken ct = default);

    Task<IReadOnlyList<SyncBranchCredentialInfo>> ListAsync(CancellationToken ct = default);
}
