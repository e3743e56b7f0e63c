/*
 * Bound from the Tenant section. TenantContext reads it through IOptions, and ConfigTenantRegistry
 * uses it as the single-tenant fallback.
 */
namespace Pellenex.Infrastructure.Tenancy;

public sealed class TenantOptions
{
    public const string SectionName = "Tenant";

    public Guid TenantId { get; set; }
    public string TenantName { get; set; } = string.Empty;
    public string LocalConnectionString { get; set; } = string.Empty;
    public string? RemoteConnectionString { get; set; }
}
