/*
 * Exposes this node's sync role and its optional local branch id.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncNodeInfo
{
    SyncNodeRole Role { get; }

    Guid? LocalBranchId { get; }
}
