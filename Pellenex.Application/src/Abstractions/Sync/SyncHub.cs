/*
 * Sync enums for apply decisions, directions, reference ownership kinds and node roles.
 */
namespace Pellenex.Application.Abstractions.Sync;

public enum SyncApplyDecision
{
    Rejected,
    Stale,
    Blocked
}

public enum SyncDirection
{
    UploadOnly,
    DownloadOnly,
    None
}

public enum SyncReferenceKind
{
    BranchOwned,
    TenantMaster
}

public enum SyncNodeRole
{
    Single,
    Hub,
    Branch
}
