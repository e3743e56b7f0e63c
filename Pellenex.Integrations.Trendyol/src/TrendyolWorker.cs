using System;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Trendyol.Orders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Trendyol;

/// <summary>
/// Trendyol arka plan çalışanı: sipariş senkronizasyonunu <see cref="Orders.TrendyolSyncService"/> ile
/// belirli aralıklarla çalıştırır.
/// </summary>
public sealed class TrendyolWorker : PlatformWorker<TrendyolSyncService>
{
    /// <summary>Sync turları arasındaki bekleme.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The base gets the Trendyol license module and the 5-second Interval that sets the pause
    /// between sync rounds.
    /// </summary>
    public TrendyolWorker(
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope backgroundTenant,
        ILogger<TrendyolWorker> logger)
        : base(scopes, registry, backgroundTenant, logger, LicenseModule.Trendyol, Interval)
    {
    }
}
