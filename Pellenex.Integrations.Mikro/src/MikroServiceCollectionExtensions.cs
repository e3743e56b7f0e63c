using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Customers;
using Pellenex.Integrations.Mikro.EBelge;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Sales;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Mikro.Stock;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pellenex.Integrations.Mikro;

public static class MikroServiceCollectionExtensions
{
    /// <summary>Mikro integration services (API client + settings + stock queries + connection test). Per-request (scoped) services can be consumed by the worker via fresh scopes.</summary>
    public static IServiceCollection AddPellenexMikro(this IServiceCollection services)
    {
        // Real clock; in tests it can be replaced with a mock.
        services.TryAddSingleton(TimeProvider.System);
        // Typed HttpClient without a client-side timeout.
        services.AddHttpClient<IMikroApiClient, MikroApiClient>(c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan);
        // Singleton, so scoped services and both workers share one protector instance.
        services.AddSingleton<ISecretProtector, DataProtectionSecretProtector>();
        // Scoped services are resolved by the workers from a fresh scope per tick, not from the
        // root provider.
        services.AddScoped<IMikroCariResolver, DefaultMikroCariResolver>();
        services.AddScoped<MikroStore>();
        services.AddScoped<MikroSettingsService>();
        services.AddScoped<MikroConnectionTester>();
        services.AddScoped<MikroStockPullService>();
        services.AddScoped<MikroSalesExportService>();
        services.AddScoped<MikroCariService>();
        services.AddScoped<MikroCariPullService>();
        // MIKRO e-Belge (e-Fatura) adapter + the IElectronicDocumentService it provides.
        services.AddScoped<MikroEdocService>();
        // Because it is registered after any earlier IElectronicDocumentService, this one is
        // returned when a single instance is resolved.
        services.AddScoped<Pellenex.Application.Abstractions.Documents.IElectronicDocumentService, MikroElectronicDocumentService>();
        return services;
    }

    /// <summary>Adds the Mikro background workers (stock pull + sales export).</summary>
    public static IServiceCollection AddPellenexMikroWorkers(this IServiceCollection services)
    {
        // Both workers resolve MikroStore, the pull/export services and IUnitOfWork from scopes,
        // so AddPellenexMikro must also be called.
        services.AddHostedService<MikroStockPullWorker>();
        services.AddHostedService<MikroSalesExportWorker>();
        return services;
    }
}
