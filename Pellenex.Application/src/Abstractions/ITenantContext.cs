namespace Pellenex.Application.Abstractions;

/// <summary>
/// Resolves the current tenant and exposes its two-path connection strings:
/// <c>Local</c> = the storage this instance was configured with,
/// <c>Remote</c> = the peer database. One client adapter serves both — the
/// connections table carries no client/server columns.
/// </summary>
public interface ITenantContext
{
    Guid TenantId { get; }
    string TenantName { get; }
    string LocalConnectionString { get; }
    /// <summary>
    /// Same shape as the local string, since one client adapter serves both paths.
    /// </summary>
    string RemoteConnectionString { get; }
}
