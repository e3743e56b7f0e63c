/*
 * Registers the support options bound from the "Support" section and one ISupportCloudClient
 * singleton. The factory builds the client's HTTP client only when the options yield a valid base
 * URI. It also builds a license token source from the same settings and a delegate that reports
 * whether a license key is available.
 */
namespace Pellenex.Api.Support;

using Pellenex.Api.LanCert;
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Options;

public static class SupportSetup
{
    public static IServiceCollection AddSupport(this IServiceCollection services, IConfiguration config)
    {
        services.AddOptions<SupportOptions>().Configure(o => config.GetSection("Support").Bind(o));

        // The factory runs once, on first resolution, so the options and key store are read at
        // that time.
        services.AddSingleton<ISupportCloudClient>(sp =>
        {
            var o = sp.GetRequiredService<IOptions<SupportOptions>>().Value;
            var keyStore = sp.GetService<ILicenseKeyStore>();
            var baseUri = o.ValidBaseUri();
            // Redirects are disabled and responses are capped at 256 KiB with a 30-second timeout.
            // With no valid base URI, the client receives null.
            var http = baseUri is null ? null : new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            }, disposeHandler: true)
            {
                BaseAddress = baseUri,
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = 256 * 1024,
            };

            // The token source always gets an HttpClient; when no base URI is configured, it gets
            // a fresh one.
            var tokenSource = new RaltetraLicenseTokenSource(
                http ?? new HttpClient(),
                Microsoft.Extensions.Options.Options.Create(new LanCertOptions
                {
                    LicenseServerUrl = o.BaseUrl,
                    AllowInsecureServer = o.AllowInsecureServer,
                    LicenseKey = o.LicenseKey,
                    MachineId = o.MachineId,
                    Product = "pellenex",
                }),
                sp.GetRequiredService<ILicenseService>(),
                null,
                keyStore);

            // Çevrimiçi anahtar: Destek ayarlarındaki lisans anahtarı ya da kalıcı olarak saklanan anahtar.
            var servisAnahtar = () => !string.IsNullOrWhiteSpace(o.LicenseKey)
                || !string.IsNullOrWhiteSpace(keyStore?.Load());
            // The key check is a delegate, so the key store is read each time it is invoked. A key
            // saved after startup is therefore seen.
            return new RaltetraSupportClient(http, tokenSource, servisAnahtar);
        });

        return services;
    }
}
