namespace Pellenex.Application.Abstractions.Sync;

/// Resolution of a desktop installation's synchronization role. Unless
/// multi-branch mode is explicitly allowed every node is a single database
/// ({@see SyncNodeRole.Single}).
public static class SyncNodeRoles
{
    public static SyncNodeRole Resolve(
        bool allowUnsafeMultiBranch, string? role, string? serverBaseUrl)
    {
        // Without the flag, role and server URL are ignored and the node is always Single.
        if (!allowUnsafeMultiBranch)
            return SyncNodeRole.Single;
        // Role text is trimmed and matched case-insensitively, and Center is an alias for Hub.
        var normalized = role?.Trim();
        if (string.Equals(normalized, "Hub", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "Center", StringComparison.OrdinalIgnoreCase))
            return SyncNodeRole.Hub;
        if (string.Equals(normalized, "Branch", StringComparison.OrdinalIgnoreCase))
            return SyncNodeRole.Branch;
        // A configured server endpoint without a recognised role means a branch.
        return string.IsNullOrWhiteSpace(serverBaseUrl)
            ? SyncNodeRole.Single
            : SyncNodeRole.Branch;
    }
}
