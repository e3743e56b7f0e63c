using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Sync.Options;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Operations;

/// <summary>
/// On a node with no sync server (Sync:ServerBaseUrl blank) nothing pushes the outbox, so the sync purge, which removes
/// only pushed rows, never trims it. Every <see cref="SyncOptions.OutboxPurgeInterval"/> this runs
/// <see cref="ISyncStore.PurgeLocalOutboxAsync"/> for each tenant with <see cref="SyncOptions.OutboxRetention"/>;
/// a failure is logged and the loop goes on. A node that syncs keeps its unpushed rows, and a hub keeps its outbox,
/// which is the branches' download feed.
/// </summary>
public sealed class SyncCleanupService(
    IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant,
    IOptions<SyncOptions> options, ISyncNodeInfo node, ILogger<SyncCleanupService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = options.Value;
        if (!string.IsNullOrWhiteSpace(opts.ServerBaseUrl) || node.Role == SyncNodeRole.Hub || opts.OutboxRetention <= TimeSpan.Zero) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var tenant in registry.All)
            {
                using (backgroundTenant.Begin(tenant.Code))
                {
                    try
                    {
                        await using var scope = scopes.CreateAsyncScope();
                        await scope.ServiceProvider.GetRequiredService<ISyncStore>()
                            .PurgeLocalOutboxAsync(opts.OutboxRetention, 100, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                    {
                        logger.LogError(ex, "Kiracı {TenantCode} yerel outbox temizliği başarısız.", tenant.Code);
                    }
                }
            }

            try { await Task.Delay(opts.OutboxPurgeInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
