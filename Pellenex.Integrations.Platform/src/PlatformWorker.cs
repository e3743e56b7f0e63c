/*
 * A base hosted service that visits every tenant in the registry on each pass. For each tenant it
 * opens a background tenant scope and a fresh service scope, checks the license, and calls
 * TSync.RunOnceAsync. After a full pass it waits the interval. A failing tenant is logged and the
 * pass moves on, while cancellation of the stopping token ends the loop.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Integrations.Platform.Orders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Platform;

public abstract class PlatformWorker<TSync> : BackgroundService
    where TSync : PlatformSyncService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ITenantRegistry registry;
    private readonly IBackgroundTenantScope backgroundTenant;
    private readonly ILogger logger;
    private readonly LicenseModule module;
    private readonly TimeSpan interval;

    protected PlatformWorker(
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope backgroundTenant,
        ILogger logger,
        LicenseModule module,
        TimeSpan interval)
    {
        this.scopes = scopes;
        this.registry = registry;
        this.backgroundTenant = backgroundTenant;
        this.logger = logger;
        this.module = module;
        this.interval = interval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var tenant in registry.All)
            {
                if (stoppingToken.IsCancellationRequested)
                    return;

                // The tenant scope is opened before TickAsync creates its service scope and is
                // disposed as soon as that tenant's tick finishes.
                using (backgroundTenant.Begin(tenant.Code))
                {
                    try
                    {
                        await TickAsync(stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Tenant {TenantCode} platform turu başarısız.", tenant.Code);
                    }
                }
            }

            try
            {
                // The delay follows a whole pass, not each tenant. With a 30 second interval,
                // passes start 30 seconds plus the total tick time apart.
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // A new async scope per tenant per tick keeps scoped services such as PlatformStore from
        // being shared across tenants and disposes them afterwards.
        await using var scope = scopes.CreateAsyncScope();

        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        // Requires a valid license plus both this worker's module and CoreOps. If any one is
        // missing, the tenant is skipped without logging.
        if (!license.IsValid || !license.HasModule(module) || !license.HasModule(LicenseModule.CoreOps))
            return;

        await scope.ServiceProvider.GetRequiredService<TSync>().RunOnceAsync(ct).ConfigureAwait(false);
    }
}
