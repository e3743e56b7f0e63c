namespace Pellenex.Api.WebMenu;

using Pellenex.Api.LanCert;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.WebMenu;

public static class WebMenuSetup
{
    /// <summary>
    /// One Raltetra client for publishing and the guest-request relay, on <c>WebMenu:BaseUrl</c> (https only;
    /// otherwise the client reports "yapilandirma"), with the licence lease token; and the loop that runs both cycles.
    /// </summary>
    public static IServiceCollection AddWebMenu(this IServiceCollection services, IConfiguration config)
    {
        services.AddSingleton(sp =>
        {
            var keys = sp.GetService<ILicenseKeyStore>();
            var http = Uri.TryCreate(config["WebMenu:BaseUrl"], UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
                ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { BaseAddress = u, Timeout = TimeSpan.FromSeconds(60) }
                : null;
            return new RaltetraWebMenuClient(http, sp.GetRequiredService<ILanLicenseTokenSource>(),
                () => !string.IsNullOrWhiteSpace(keys?.Load()));
        });
        services.AddSingleton<IWebMenuCloudClient>(sp => sp.GetRequiredService<RaltetraWebMenuClient>());
        services.AddSingleton<IWebMenuRelayClient>(sp => sp.GetRequiredService<RaltetraWebMenuClient>());
        services.AddHostedService<WebMenuWorker>();
        return services;
    }
}
