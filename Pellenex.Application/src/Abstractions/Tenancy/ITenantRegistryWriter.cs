/*
 * Writes tenant registry entries: upsert, create only when absent, check existence by id or
 * optional code, and reload.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Tenancy;

public interface ITenantRegistryWriter
{
    Task UpsertAsync(TenantRegistryEntry entry, CancellationToken ct = default);

    /// <summary>Yalnız yoksa kaydeder.</summary>
    Task<bool> TryCreateAsync(TenantRegistryEntry entry, CancellationToken ct = default);

    Task<bool> ExistsAsync(Guid tenantId, string? code, CancellationToken ct = default);

    Task ReloadAsync(CancellationToken ct = default);
}
