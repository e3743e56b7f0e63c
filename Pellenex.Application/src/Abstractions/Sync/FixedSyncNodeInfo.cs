/*
 * Immutable ISyncNodeInfo holding a role and an optional local branch id; Single is a shared
 * Single-role instance with no branch.
 */
namespace Pellenex.Application.Abstractions.Sync;

public sealed class FixedSyncNodeInfo(SyncNodeRole role, Guid? localBranchId = null) : ISyncNodeInfo
{
    public static readonly FixedSyncNodeInfo Single = new(SyncNodeRole.Single);

    public SyncNodeRole Role { get; } = role;
    public Guid? LocalBranchId { get; } = localBranchId;
}
