using Pellenex.Application.Abstractions.Sync;
using Microsoft.Extensions.Configuration;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// config-derived <see cref="ISyncNodeInfo"/> — turns raw configuration into the typed role/branch facts.
/// </summary>
internal static class ConfigurationSyncNodeInfo
{
    /// <summary>
    /// Reads the resolved <see cref="SyncNodeRole"/> (allow-unsafe multi-branch /
    /// <c>Sync:Role</c> / <c>Sync:ServerBaseUrl</c>) and <c>Sync:BranchId</c>; a missing,
    /// unparseable or empty branch id yields no branch id.
    /// </summary>
    public static ISyncNodeInfo From(IConfiguration cfg) => cfg is null
        ? FixedSyncNodeInfo.Single
        : new FixedSyncNodeInfo(
            SyncNodeRoles.Resolve(
                cfg.GetValue<bool>("Sync:AllowUnsafeMultiBranch", false),
                cfg["Sync:Role"],
                cfg["Sync:ServerBaseUrl"]),
            Guid.TryParse(cfg["Sync:BranchId"], out Guid branchId) && branchId != Guid.Empty ? branchId : null);
}
