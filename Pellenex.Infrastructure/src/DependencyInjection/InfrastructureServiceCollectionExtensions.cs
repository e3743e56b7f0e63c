/*
 * Registers the infrastructure services and options in the container. The Tenant, License and
 * Licensing sections are bound to their options, and online licensing falls back to the older
 * LanCert keys. The two licensing classes are built by factories, and each factory creates its own
 * HTTP client. SystemStatus, CurrentUser and PosSession are registered once as concrete
 * singletons, and their interfaces forward to that one instance. The electronic document and
 * fiscal device slots get the no-op classes, which report failure.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Infrastructure.Catalog;
using Pellenex.Infrastructure.Documents;
using Pellenex.Infrastructure.Fiscal;
using Pellenex.Infrastructure.Identity;
using Pellenex.Infrastructure.Licensing;
using Pellenex.Infrastructure.Numbering;
using Pellenex.Infrastructure.Pos;
using Pellenex.Infrastructure.Security;
using Pellenex.Infrastructure.Status;
using Pellenex.Infrastructure.Tenancy;
using Pellenex.Infrastructure.Time;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pellenex.Application.Abstractions.Documents;
using Pellenex.Application.Abstractions.Fiscal;

namespace Pellenex.Infrastructure.DependencyInjection;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddPellenexInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The section is captured here, but Bind runs inside Configure, so binding happens only
        // when the options are first resolved.
        var tenantSection = configuration.GetSection("Tenant");
        services.AddOptions<TenantOptions>()
            .Configure(options => tenantSection.Bind(options));

        var licenseSection = configuration.GetSection("License");
        services.AddOptions<LicenseOptions>()
            .Configure(options => licenseSection.Bind(options));

        // Geriye uyumluluk: "Licensing:ServerUrl" tanımlı değilse eski "LanCert" bölümündeki
        // LicenseServerUrl/AllowInsecureServer değerleri kullanılır.
        services.AddOptions<LicenseOnlineOptions>()
            .Configure(options =>
            {
                // Binding runs first, and the legacy overrides below only patch what the Licensing
                // section left unset.
                configuration.GetSection("Licensing").Bind(options);

                // The raw configuration key is checked instead of options.ServerUrl. For example,
                // if Licensing:ServerUrl is blank and LanCert:LicenseServerUrl is set, the legacy
                // URL is used.
                if (string.IsNullOrWhiteSpace(configuration["Licensing:ServerUrl"])
                    && !string.IsNullOrWhiteSpace(configuration["LanCert:LicenseServerUrl"]))
                {
                    options.ServerUrl = configuration["LanCert:LicenseServerUrl"];
                }

                // The flag can only be raised from false to true, never cleared. It is raised only
                // while Licensing:ServerUrl is blank, so an explicitly configured new URL never
                // inherits the legacy insecure setting.
                if (!options.AllowInsecureServer
                    && configuration.GetValue<bool>("LanCert:AllowInsecureServer")
                    && string.IsNullOrWhiteSpace(configuration["Licensing:ServerUrl"]))
                {
                    options.AllowInsecureServer = true;
                }
            });

        // A factory is used so the activator gets a fresh HttpClient and an optional key store.
        // ILicenseService is resolved lazily, so it can be registered further down.
        services.AddSingleton<ILicenseOnlineActivator>(sp => new LicenseOnlineActivator(
            LicenseOnlineActivator.CreateHttpClient(),
            sp.GetRequiredService<IOptions<LicenseOnlineOptions>>(),
            sp.GetRequiredService<ILicenseService>(),
            // Anahtar deposu isteğe bağlıdır; kayıtlı değilse null geçilir.
            sp.GetService<ILicenseKeyStore>(),
            sp.GetRequiredService<ILogger<LicenseOnlineActivator>>()));

        // TryAdd keeps any ILicenseRequestStore registered before this call; otherwise the
        // in-memory store is used.
        services.TryAddSingleton<ILicenseRequestStore, InMemoryLicenseRequestStore>();
        // The request service gets its own HttpClient, separate from the activator's, and depends
        // on the activator singleton registered above.
        services.AddSingleton<ILicenseRequestService>(sp => new LicenseRequestService(
            LicenseOnlineActivator.CreateHttpClient(),
            sp.GetRequiredService<IOptions<LicenseOnlineOptions>>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<ILicenseRequestStore>(),
            sp.GetRequiredService<ILicenseOnlineActivator>(),
            sp.GetRequiredService<ILogger<LicenseRequestService>>()));

        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<ITenantContext, TenantContext>();
        services.AddSingleton<IMachineFingerprintProvider, WindowsMachineFingerprintProvider>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ITicketNumberGenerator, TimestampTicketNumberGenerator>();
        // The two interfaces resolve the same concrete singleton, so values written through
        // ISystemStatusWriter are what ISystemStatus readers see. Mapping each interface straight
        // to the type would create separate instances.
        services.AddSingleton<SystemStatus>();
        services.AddSingleton<ISystemStatus>(sp => sp.GetRequiredService<SystemStatus>());
        services.AddSingleton<ISystemStatusWriter>(sp => sp.GetRequiredService<SystemStatus>());
        // Code holding the concrete CurrentUser, which has SetUser and Clear, shares the login
        // state that ICurrentUser consumers read.
        services.AddSingleton<CurrentUser>();
        services.AddSingleton<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        // The same forwarding is used here, so IPosSession and PosSession are one instance.
        services.AddSingleton<PosSession>();
        services.AddSingleton<IPosSession>(sp => sp.GetRequiredService<PosSession>());
        services.AddSingleton<ISaleNumberGenerator, TimestampSaleNumberGenerator>();
        services.AddSingleton<IProductImageStore, FileSystemProductImageStore>();
        services.AddSingleton<IReferenceImageStore, FileSystemReferenceImageStore>();

        // YN ÖKC ve e-Belge entegratörü henüz bağlanmadı — fail-closed varsayılanlar.
        services.AddSingleton<IElectronicDocumentService, NoopElectronicDocumentService>();
        services.AddSingleton<IFiscalDevice, NoopFiscalDevice>();

        // The same collection is returned so registrations can be chained.
        return services;
    }
}
