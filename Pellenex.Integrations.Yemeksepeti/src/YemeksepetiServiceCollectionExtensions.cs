/*
 * Registers the Yemeksepeti integration: a typed relay HTTP client, a secret protector, the shared
 * platform core and the scoped channel services. The hosted worker is registered by a separate
 * method, so a host can have the services without the background loop. YemeksepetiWorker plugs
 * YemeksepetiSyncService into the generic PlatformWorker with its license module and a 5-second
 * interval.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Yemeksepeti.Orders;
using Pellenex.Integrations.Yemeksepeti.Persistence;
using Pellenex.Integrations.Yemeksepeti.Relay;
using Pellenex.Integrations.Yemeksepeti.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Yemeksepeti;

/// <summary>Yemeksepeti entegrasyonunun DI kaydı.</summary>
public static class YemeksepetiServiceCollectionExtensions
{
    /// <summary>Yemeksepeti'ni kurar: relay istemcisi + sır koruyucu + kapsamlı servisler.</summary>
    public static IServiceCollection AddPellenexYemeksepeti(this IServiceCollection services)
    {
        // The relay client applies its own per-request timeout (timeout_sn, 1-120 s).
        services.AddHttpClient<IYemeksepetiRelayClient, YemeksepetiRelayClient>(c => c.Timeout = Timeout.InfiniteTimeSpan);
        // TryAddSingleton keeps any ISecretProtector that is already registered and adds this one
        // only when none exists.
        services.TryAddSingleton<ISecretProtector, DataProtectionSecretProtector>();
        services.AddPellenexPlatformCore();

        // These are scoped, so each DI scope gets its own store, channel and services.
        services.AddScoped<YemeksepetiStore>();
        services.AddScoped<YemeksepetiChannel>();
        services.AddScoped<YemeksepetiSettingsService>();
        services.AddScoped<YemeksepetiConnectionTester>();
        services.AddScoped<YemeksepetiOrderService>();
        services.AddScoped<YemeksepetiSyncService>();
        return services;
    }

    /// <summary>Zamanlanmış çalışanı ekler.</summary>
    public static IServiceCollection AddPellenexYemeksepetiWorkers(this IServiceCollection services)
    {
        // The worker resolves YemeksepetiSyncService, which only AddPellenexYemeksepeti registers,
        // so both methods have to be called.
        services.AddHostedService<YemeksepetiWorker>();
        return services;
    }
}

/// <summary>Yemeksepeti arka plan çalışanı: relay olaylarını ve komutları 5 sn'de bir işler.</summary>
public sealed class YemeksepetiWorker(
    IServiceScopeFactory scopes,
    ITenantRegistry registry,
    IBackgroundTenantScope backgroundTenant,
    ILogger<YemeksepetiWorker> logger)
    : PlatformWorker<YemeksepetiSyncService>(scopes, registry, backgroundTenant, logger, LicenseModule.YemeksepetiEntegrasyon, TimeSpan.FromSeconds(5));
