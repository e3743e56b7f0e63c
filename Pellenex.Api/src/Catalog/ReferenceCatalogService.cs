/*
 * Loads reference barcode data at startup from a JSON bundle kept next to the program. StartAsync
 * reads the bundle once, then works through the tenants in the registry one by one. For each it
 * opens a background tenant scope, a service scope and a unit of work, and compares the stored
 * version with the bundle's. When they differ, it upserts the bundle's products by barcode and
 * records the version and count in one transaction. A failure for one tenant is rolled back and
 * logged, and the loop continues with the next tenant.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Domain.Catalog;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Catalog;

/// <summary>"ReferenceCatalog" bölümü: API ile gelen referans barkod paketinin program klasörüne göre yolu.</summary>
public sealed class ReferenceCatalogOptions
{
    /// <summary>
    /// A relative path is combined with AppContext.BaseDirectory.
    /// </summary>
    public string BundlePath { get; set; } = "reference-catalog.json";
}

/// <summary>
/// At start, loads the reference barcode bundle into each tenant's reference_products (upsert by barcode) and records
/// its version and count; a tenant that already recorded the bundle's version is skipped.
/// </summary>
public sealed class ReferenceCatalogService(
    IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant,
    IOptions<ReferenceCatalogOptions> options, ILogger<ReferenceCatalogService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken ct)
    {
        // A missing file or invalid JSON throws from StartAsync before any tenant is touched,
        // which fails host startup.
        await using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, options.Value.BundlePath));
        var bundle = (await JsonSerializer.DeserializeAsync<Bundle>(file, JsonSerializerOptions.Web, ct).ConfigureAwait(false))!;
        foreach (var tenant in registry.All)
        {
            // Begin must wrap scope creation, so the scoped unit of work and repository resolve
            // this tenant through the background key.
            using (backgroundTenant.Begin(tenant.Code))
            {
                await using var scope = scopes.CreateAsyncScope();
                var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                var references = scope.ServiceProvider.GetRequiredService<IReferenceProductRepository>();
                await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
                try
                {
                    // An equal version means the bundle is already loaded; the transaction is
                    // rolled back because nothing was written.
                    if (await references.GetMetaVersionAsync(ct).ConfigureAwait(false) == bundle.Version)
                    {
                        await uow.RollbackAsync(ct).ConfigureAwait(false);
                        continue;
                    }

                    foreach (var product in bundle.Products)
                        await references.UpsertByBarcodeAsync(product, ct).ConfigureAwait(false);
                    // Storing the version is what makes later starts skip this tenant; it commits
                    // together with the upserts.
                    await references.SetMetaAsync(bundle.Version, bundle.Products.Count, ct).ConfigureAwait(false);
                    await uow.CommitAsync(ct).ConfigureAwait(false);
                    logger.LogInformation("Kiracı {TenantCode}: referans katalog {Version} yüklendi ({Count} ürün).", tenant.Code, bundle.Version, bundle.Products.Count);
                }
                catch (Exception ex)
                {
                    // CancellationToken.None lets the rollback run even when ct has been
                    // cancelled.
                    await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    logger.LogError(ex, "Kiracı {TenantCode}: referans katalog yüklenemedi.", tenant.Code);
                }
            }
        }
    }

    /// <summary>
    /// All the work happens in StartAsync, so stopping has nothing to do.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Names are matched with the Web defaults used above, which ignore case.
    /// </summary>
    private sealed record Bundle(string Version, List<ReferenceProduct> Products);
}
