namespace Pellenex.Api.WebMenu;

using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.WebMenu;

/// <summary>
/// Web menü çalışanı: her kiracı için aktarım turunu (<see cref="WebMenuRelayService.RunOnceAsync"/>) her
/// <see cref="RelayEvery"/>, senkron turunu (<see cref="WebMenuSyncService.RunCycleAsync"/>) her <see cref="SyncEvery"/>
/// çalıştırır. Değişmeyen menüyü senkron turu kendisi <see cref="WebMenuSyncService.RefreshInterval"/> dolana dek göndermez.
/// </summary>
public sealed class WebMenuWorker(
    IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant,
    ILogger<WebMenuWorker> logger) : BackgroundService
{
    public static readonly TimeSpan RelayEvery = TimeSpan.FromSeconds(10), SyncEvery = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTime? lastSync = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            var sync = lastSync is null || DateTime.UtcNow - lastSync >= SyncEvery;
            if (sync) lastSync = DateTime.UtcNow;
            foreach (var tenant in registry.All)
            {
                using (backgroundTenant.Begin(tenant.Code))
                {
                    try
                    {
                        await using var scope = scopes.CreateAsyncScope();
                        if (sync)
                            await scope.ServiceProvider.GetRequiredService<WebMenuSyncService>().RunCycleAsync(false, stoppingToken).ConfigureAwait(false);
                        await scope.ServiceProvider.GetRequiredService<WebMenuRelayService>().RunOnceAsync(stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Kiracı {TenantCode} web menü turu başarısız.", tenant.Code);
                    }
                }
            }

            try { await Task.Delay(RelayEvery, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
