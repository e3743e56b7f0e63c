/*
 * Keeps DbTenantRegistry loaded in the background: InitializeAsync runs until it first succeeds,
 * and ReloadAsync runs afterwards. A failed pass is logged as a warning and retried, after 5
 * seconds before initialization has succeeded and after 30 seconds once it has.
 */
using Pellenex.Persistence.Tenancy;

namespace Pellenex.Api.Auth;

/// <summary>Bulut kurulumunda kiracı kaydını açılışta yükler ve 30 saniyede bir yeniler; hata kaydı boşaltmaz.</summary>
public sealed class TenantRegistryReloadService(DbTenantRegistry registry, ILogger<TenantRegistryReloadService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var initialized = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (initialized)
                    await registry.ReloadAsync(stoppingToken).ConfigureAwait(false);
                else
                    await registry.InitializeAsync(stoppingToken).ConfigureAwait(false);
                // This is set only after a pass completes, so a failed InitializeAsync is retried
                // instead of being replaced by ReloadAsync.
                initialized = true;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation at shutdown ends the loop. Any other OperationCanceledException
                // falls to the general handler and is logged.
                break;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Kiracı kaydı yenilenemedi.");
            }

            try
            {
                await Task.Delay(initialized ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
