using Pellenex.Api.Tls;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.LanCert;

/// <summary>TLS ve LAN sertifikası kayıtları; Kestrel HTTPS dinleyicisi sertifikayı <see cref="CertHolder"/>'dan SNI ile seçer.</summary>
public static class LanCertSetup
{
    /// <summary>
    /// Sertifika taşıyıcısı, TLS/LAN durumu her zaman; yönetici, döngü ve sunucu istemcisi yalnız
    /// <c>LanCert:Enabled</c> açıkken kaydedilir. <see cref="LanCertOptions"/> ve <see cref="ILanLicenseTokenSource"/>
    /// <c>AddRemoteAccess</c> ile gelir.
    /// </summary>
    public static IServiceCollection AddLanCertInfra(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<TlsOptions>().Bind(configuration.GetSection(TlsOptions.SectionName));
        services.AddSingleton<TlsCertificateProvider>();
        services.AddSingleton(sp => new CertHolder(sp.GetRequiredService<TlsCertificateProvider>().LoadOrCreate()));
        services.AddSingleton<TlsRuntimeState>();
        services.AddSingleton<LanEndpointInfo>();
        if (!configuration.GetValue("LanCert:Enabled", false))
            return services;

        services.AddHttpClient("lan-cert", (sp, http) =>
        {
            http.BaseAddress = ValidateServerUrl(sp.GetRequiredService<IOptions<LanCertOptions>>().Value);
            http.Timeout = TimeSpan.FromSeconds(60);
        });
        services.AddSingleton<ILanCertClient>(sp => new LanCertHttpClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("lan-cert"), sp.GetRequiredService<ILanLicenseTokenSource>()));
        services.AddSingleton<ILanCertStore>(_ => new FileLanCertStore());
        services.AddSingleton<ILanInterfaceProvider, SystemLanInterfaceProvider>();
        services.AddSingleton<IRebindProbe, DnsRebindProbe>();
        services.AddSingleton(new LanCertStatus { Enabled = true });
        services.AddSingleton<LanCertManager>();
        services.AddSingleton<LanCertWorker>();
        services.AddHostedService(sp => sp.GetRequiredService<LanCertWorker>());
        return services;
    }

    /// <summary>Lisans sunucusu adresi mutlak ve https olmalı (geliştirmede <c>AllowInsecureServer</c> ile http).</summary>
    public static Uri ValidateServerUrl(LanCertOptions options)
    {
        if (Uri.TryCreate(options.LicenseServerUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (options.AllowInsecureServer && uri.Scheme == Uri.UriSchemeHttp)))
            return uri;
        throw new InvalidOperationException("LanCert:LicenseServerUrl geçersiz; https adresi gerekli.");
    }

    /// <summary>HTTPS dinleyicisi: her el sıkışmada SNI'ye göre genel ya da kendinden imzalı sertifika.</summary>
    public static ListenOptions UseLanCertHttps(this ListenOptions listen, CertHolder holder) =>
        listen.UseHttps(new TlsHandshakeCallbackOptions
        {
            OnConnection = ctx => ValueTask.FromResult(new System.Net.Security.SslServerAuthenticationOptions
            {
                ServerCertificateContext = holder.SelectContext(ctx.ClientHelloInfo.ServerName)
            })
        });
}
