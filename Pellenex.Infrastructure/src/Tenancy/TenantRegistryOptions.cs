/*
 * Mirrors the Tenants section. Entries starts as an empty list, so a missing section yields no
 * entries instead of null, and a blank Code is later replaced by the TenantId.
 */
namespace Pellenex.Infrastructure.Tenancy;

public sealed class TenantRegistryOptions
{
    public const string SectionName = "Tenants";

    public List<TenantRegistryEntryOptions> Entries { get; set; } = new();
}

public sealed class TenantRegistryEntryOptions
{
    public Guid TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string LocalConnectionString { get; set; } = string.Empty;
    public string? RemoteConnectionString { get; set; }
}
