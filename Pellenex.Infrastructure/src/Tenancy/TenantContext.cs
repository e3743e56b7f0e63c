/*
 * Exposes the configured Tenant settings as a read-only ITenantContext. Each value is copied once
 * in the constructor from IOptions<TenantOptions>, so every consumer of one instance sees the same
 * tenant.
 */
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Tenancy;

internal sealed class TenantContext : ITenantContext
{
    public TenantContext(IOptions<TenantOptions> options)
    {
        var t = options.Value;
        TenantId = t.TenantId;
        TenantName = t.TenantName;
        LocalConnectionString = t.LocalConnectionString;
        RemoteConnectionString = t.RemoteConnectionString;
    }

    public Guid TenantId { get; }
    public string TenantName { get; }
    public string LocalConnectionString { get; }
    public string? RemoteConnectionString { get; }
}
