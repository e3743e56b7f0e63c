/*
 * Decides whether remote access can run and wires it into the host. ReadEffective reads the
 * "RemoteAccess" section and turns Enabled off when the port is out of range or taken by the staff
 * or guest-menu ports. The listener helpers and the options PostConfigure all call it again, so
 * they all reach the same verdict from the same configuration. AddRemoteAccess registers the
 * status, stores, license HTTP client, tunnel client and process launcher, and outside the
 * "Testing" environment the background worker that uses them.
 */
using System.Net;
using Pellenex.Api.Guest;
using Pellenex.Api.LanCert;
using Pellenex.Application.Abstractions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;

namespace Pellenex.Api.RemoteAccess;

public static class RemoteAccessSetup
{
    /// <summary>"RemoteAccess" bölümünü okur; port 1–65535 dışındaysa ya da başka bir portla çakışıyorsa uzak erişimi kapatır.</summary>
    /// <param name="configuration">Ürün konfigürasyonu.</param>
    /// <param name="log">Geçersiz değere düşerken logla.</param>
    /// <returns>Geçerli seçenekler.</returns>
    public static RemoteAccessOptions ReadEffective(IConfiguration configuration, bool log = false)
    {
        RemoteAccessOptions o = configuration.GetSection("RemoteAccess").Get<RemoteAccessOptions>() ?? new RemoteAccessOptions();
        // The port is checked only while Enabled is true; for example, ListenPort 5070 with no
        // GuestMenu:ListenUrl set collides with the default guest port and fails.
        bool invalid = o.Enabled && (o.ListenPort <= 0 || o.ListenPort > 65535 || ReservedPorts(configuration).Contains(o.ListenPort));

        if (invalid)
        {
            if (log) Log.Error("RemoteAccess:ListenPort ({Port}) geçersiz ya da başka bir portla çakışıyor; uzak erişim kapatıldı.", o.ListenPort);
            // Only the returned copy is changed, so callers that bind the section themselves must
            // still run it through ReadEffective.
            o.Enabled = false;
        }

        return o;
    }

    private static HashSet<int> ReservedPorts(IConfiguration configuration)
    {
        HashSet<int> ports = GuestMenuHosting.StaffPorts(configuration);
        // A missing guest URL falls back to port 5070; a URL that yields null here adds no port.
        System.Uri? guest = GuestMenuOptions.TryParseUri(configuration["GuestMenu:ListenUrl"] ?? "http://0.0.0.0:5070");
        if (guest != null) ports.Add(guest.Port);
        return ports;
    }

    /// <summary>Uzak arayüz portunu yalnız loopback'te dinletir; panel dışarıya tünel üzerinden açılır.</summary>
    public static void ConfigureListener(KestrelServerOptions kestrel, IConfiguration configuration)
    {
        RemoteAccessOptions remote = ReadEffective(configuration);
        if (!remote.Enabled) return;
        // Only loopback is bound, so the remote port is reachable only from this machine.
        kestrel.Listen(IPAddress.Loopback, remote.ListenPort);
    }

    /// <summary>Varsayılan URL'lere loopback dinlemeyi ekler.</summary>
    public static string WithRemoteListenUrl(string urls, IConfiguration configuration)
    {
        RemoteAccessOptions remote = ReadEffective(configuration);
        return remote.Enabled ? $"{urls};http://127.0.0.1:{remote.ListenPort}" : urls;
    }

    public static IServiceCollection AddRemoteAccess(this IServiceCollection services, IConfiguration configuration, IHostEnvironment environment)
    {
        // The log flag is set only here, so an invalid port is reported once, even though the
        // later calls repeat the check.
        RemoteAccessOptions initial = ReadEffective(configuration, log: true);

        services.AddOptions<RemoteAccessOptions>()
            .Bind(configuration.GetSection("RemoteAccess"))
            .PostConfigure(o =>
            {
                if (!o.Enabled) return;
                RemoteAccessOptions resolved = ReadEffective(configuration);
                if (!resolved.Enabled) o.Enabled = false;
            });

        // Records the Enabled state as it stood at registration, next to the LanCert:Enabled flag.
        services.AddSingleton(new NetworkStartupState(configuration.GetValue("LanCert:Enabled", false), initial.Enabled));
        services.AddSingleton<RemotePairLimiter>();
        services.AddSingleton<INetworkSettingsStore, NetworkSettingsStore>();
        services.AddSingleton<NetworkSettingsLock>();
        services.AddSingleton(sp => new RemoteAccessStatus(sp.GetRequiredService<IOptions<RemoteAccessOptions>>().Value.Enabled));
        // ReadServerId is passed as a delegate and is not run during registration.
        services.AddSingleton(sp => new RemoteEndpointInfo(sp.GetRequiredService<RemoteAccessStatus>(), sp.GetRequiredService<LanEndpointInfo>(), ReadServerId));
        services.AddSingleton<IRemoteAccessStore>(_ => new FileRemoteAccessStore(configuration["RemoteAccess:StoreFile"]));

        services.AddOptions<LanCertOptions>()
            .Configure(o => configuration.GetSection("LanCert").Bind(o));
        services.AddHttpClient("remote-license", (sp, http) =>
        {
            http.BaseAddress = LanCertSetup.ValidateServerUrl(sp.GetRequiredService<IOptions<LanCertOptions>>().Value);
            http.Timeout = TimeSpan.FromSeconds(60);
        });
        // TryAdd keeps any ILanLicenseTokenSource already registered before this call.
        services.TryAddSingleton<ILanLicenseTokenSource>(sp => new RaltetraLicenseTokenSource(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("remote-license"),
            sp.GetRequiredService<IOptions<LanCertOptions>>(),
            sp.GetRequiredService<ILicenseService>(),
            null,
            sp.GetService<ILicenseKeyStore>()));
        // Uses the same "remote-license" client, so it shares the base address and 60-second
        // timeout.
        services.AddSingleton<IRemoteTunnelClient>(sp => new RaltetraRemoteTunnelClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("remote-license"),
            sp.GetRequiredService<ILanLicenseTokenSource>()));
        services.AddSingleton<ITunnelProcessLauncher, CloudflaredProcessLauncher>();

        // Testing ortamında worker hiç başlatılmaz; arka planda süreç açmasın.
        if (!environment.IsEnvironment("Testing"))
            services.AddHostedService(sp => new RemoteAccessWorker(
                sp.GetRequiredService<IOptions<RemoteAccessOptions>>(),
                sp.GetRequiredService<RemoteAccessStatus>(),
                sp.GetRequiredService<IRemoteAccessStore>(),
                sp.GetRequiredService<IRemoteTunnelClient>(),
                sp.GetRequiredService<ITunnelProcessLauncher>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RemoteAccessWorker>>()));

        return services;
    }

    /// <summary>
    /// Read and access failures give null rather than an exception; other exceptions still
    /// propagate.
    /// </summary>
    private static string? ReadServerId()
    {
        try { return new FileLanCertStore().LoadState().ServerId; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
