/*
 * Runs the Mikro sales export in an endless loop. Each pass walks every registered tenant inside
 * that tenant's background scope, exports pending sales for each enabled branch of licensed
 * tenants in batches of 50, and then waits 30 seconds. A failure for one tenant is logged and the
 * loop moves on to the next tenant, while cancellation of the host token ends the worker. Scoped
 * services come from a fresh async scope per tenant pass, so nothing scoped outlives one tick.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Sales;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Abstractions.Tenancy;

namespace Pellenex.Integrations.Mikro;

/// <summary>In the background, runs the Mikro sales export for every enabled branch every 30 seconds.</summary>
public sealed class MikroSalesExportWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ITenantRegistry _registry;
    private readonly IBackgroundTenantScope _backgroundTenant;
    private readonly ILogger<MikroSalesExportWorker> _logger;

    public MikroSalesExportWorker(
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope backgroundTenant,
        ILogger<MikroSalesExportWorker> logger)
    {
        _scopes = scopes;
        _registry = registry;
        _backgroundTenant = backgroundTenant;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var tenant in _registry.All)
            {
                if (stoppingToken.IsCancellationRequested) return;
                using (_backgroundTenant.Begin(tenant.Code))
                {
                    // Only an OperationCanceledException raised while the host is stopping ends
                    // the worker; any other exception, including a cancellation not tied to
                    // stoppingToken, is logged and the next tenant is tried.
                    try
                    {
                        await TickAsync(tenant.Code, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Tenant {TenantCode} Mikro satış gönderim turu başarısız.", tenant.Code);
                    }
                } // tenant scope disposed here
            }
            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(string tenantCode, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var license = sp.GetRequiredService<ILicenseService>();
        // Tenants without a valid license or without the Integrations module are skipped silently
        // on every tick.
        if (!license.IsValid || !license.HasModule(LicenseModule.Integrations)) return;

        var uow = sp.GetRequiredService<IUnitOfWork>();
        var store = sp.GetRequiredService<MikroStore>();
        var export = sp.GetRequiredService<MikroSalesExportService>();
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        List<Guid> branches;
        // The enabled-branch list is copied into a List before the read transaction is rolled
        // back, so the exports run outside that transaction.
        try { branches = [.. await store.ListEnabledBranchesAsync(ct).ConfigureAwait(false)]; }
        finally { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

        foreach (var branchId in branches)
        {
            // RunOnceAsync returns a count, and only a positive count is logged, so idle ticks
            // leave no log line.
            var done = await export.RunOnceAsync(branchId, batch: 50, ct).ConfigureAwait(false);
            if (done > 0) _logger.LogInformation("Tenant {TenantCode} Mikro: {Count} gönderim/e-Belge işlemi.", tenantCode, done);
        }
    }
}
