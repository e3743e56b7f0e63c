/*
 * Builds a tenant lookup from configuration. FromConfiguration filters and normalises the entries,
 * and the constructor indexes them by id and by a code compared without regard to case.
 */
using Pellenex.Application.Abstractions.Tenancy;
using Microsoft.Extensions.Configuration;

namespace Pellenex.Infrastructure.Tenancy;

/// <summary>
/// The tenants this build may serve, taken from <c>Tenants:Entries</c> and
/// falling back to the single <c>Tenant</c> section. Each entry holds its own
/// connection strings so a router reaches the right database before any
/// tenant is established.
/// </summary>
public sealed class ConfigTenantRegistry : ITenantRegistry
{
    private readonly Dictionary<Guid, TenantRegistryEntry> _byId;
    private readonly Dictionary<string, TenantRegistryEntry> _byCode;

    public ConfigTenantRegistry(IReadOnlyList<TenantRegistryEntry> entries)
    {
        _entries = entries;
        // ToDictionary throws on a duplicate TenantId, and the next line throws on codes that
        // match ignoring case, such as Main and MAIN, so a bad list fails at construction.
        _byId = entries.ToDictionary(e => e.TenantId);
        _byCode = entries.ToDictionary(e => e.Code, StringComparer.OrdinalIgnoreCase);
    }

    private readonly IReadOnlyList<TenantRegistryEntry> _entries;
    public IReadOnlyList<TenantRegistryEntry> All => _entries;
    public TenantRegistryEntry? Resolve(Guid tenantId) => _byId.GetValueOrDefault(tenantId);
    public TenantRegistryEntry? ResolveByCode(string code)
        => string.IsNullOrWhiteSpace(code) ? null : _byCode.GetValueOrDefault(code);

    public static ConfigTenantRegistry FromConfiguration(IConfiguration configuration)
    {
        var options = new TenantRegistryOptions();
        configuration.GetSection("Tenants").Bind(options);

        // Entries without a TenantId or a local connection string are dropped, and a blank Code
        // becomes the TenantId's string form.
        var entries = options.Entries
            .Where(e => e.TenantId != Guid.Empty && !string.IsNullOrWhiteSpace(e.LocalConnectionString))
            .Select(e => new TenantRegistryEntry(
                e.TenantId,
                string.IsNullOrWhiteSpace(e.Code) ? e.TenantId.ToString() : e.Code,
                e.Name,
                e.LocalConnectionString,
                e.RemoteConnectionString))
            .ToList();

        // The single Tenant section is used only when no entry survives, under the code default.
        // If that section is also incomplete, the registry is empty.
        if (entries.Count == 0)
        {
            var single = new TenantOptions();
            configuration.GetSection("Tenant").Bind(single);
            if (single.TenantId != Guid.Empty && !string.IsNullOrWhiteSpace(single.LocalConnectionString))
                entries.Add(new TenantRegistryEntry(
                    single.TenantId, "default", single.TenantName,
                    single.LocalConnectionString, single.RemoteConnectionString));
        }

        return new ConfigTenantRegistry(entries);
    }
}
