/*
 * Registers the Trendyol integration in dependency injection. Options come from the "Trendyol"
 * configuration section, or defaults when there is no configuration or section. The API client is
 * a typed HttpClient, and the secret protector and poll gate are singletons. The store and the
 * settings, order and sync services are scoped. The background worker is registered by a separate
 * method.
 */
using System;
using System.Net.Http;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Trendyol.Client;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Trendyol.Persistence;
using Pellenex.Integrations.Trendyol.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pellenex.Integrations.Trendyol;

/// <summary>Trendyol entegrasyonunun DI kaydı.</summary>
public static class TrendyolServiceCollectionExtensions
{
    /// <summary>
    /// Trendyol’u kurar: istemci + sır koruyucu + kapsamlı servisler.
    /// </summary>
    public static IServiceCollection AddPellenexTrendyol(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        // TryAdd leaves any TimeProvider registered earlier in place, for example a fake clock in
        // tests.
        services.TryAddSingleton(TimeProvider.System);

        // Bound once at registration as a single instance, so later configuration changes are not
        // picked up.
        services.TryAddSingleton(configuration?.GetSection("Trendyol").Get<TrendyolOptions>() ?? new TrendyolOptions());
        // Each request from the Trendyol client gives up after 30 seconds.
        services.AddHttpClient<ITrendyolClient, TrendyolClient>(c =>
            c.Timeout = TimeSpan.FromSeconds(30));

        // An ISecretProtector registered earlier by the host wins over this one.
        services.TryAddSingleton<ISecretProtector, DataProtectionSecretProtector>();

        // One gate instance is shared by every scope in the process.
        services.TryAddSingleton<TrendyolPollGate>();

        services.AddPellenexPlatformCore();

        // Scoped, so each request or worker scope gets its own instances.
        services.AddScoped<TrendyolStore>();
        services.AddScoped<TrendyolChannel>();
        services.AddScoped<TrendyolSettingsService>();
        services.AddScoped<TrendyolConnectionTester>();
        services.AddScoped<TrendyolOrderService>();
        services.AddScoped<TrendyolSyncService>();

        return services;
    }

    /// <summary>Zamanlanmış çalışanı ekler.</summary>
    public static IServiceCollection AddPellenexTrendyolWorkers(this IServiceCollection services)
    {
        // This is kept apart from AddPellenexTrendyol so a host can serve settings without running
        // the polling job.
        services.AddHostedService<TrendyolWorker>();
        return services;
    }
}
