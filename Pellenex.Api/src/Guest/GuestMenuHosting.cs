using System.Net;
using System.Threading.RateLimiting;
using Pellenex.Api.Guest;
using Pellenex.Api.Tls;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Guest;

/// <summary>Optional second listener for tablet menus.</summary>
public sealed class GuestMenuOptions
{
    public const string SectionName = "GuestMenu";
    public const string RateLimitPolicy = "GuestMenuRateLimit";
    public bool Enabled { get; set; }
    public string ListenUrl { get; set; } = "http://0.0.0.0:5070";
    /// <summary>
    /// Set a stable host or IP here when the guest address should not be inferred
    /// from the staff request.
    /// </summary>
    public string? PublicBaseUrl { get; set; }
    /// <summary>
    /// Per guest-caller request cap per minute.
    /// </summary>
    public int PermitPerMinute { get; set; } = 60;
    /// <summary>
    /// An unparseable ListenUrl falls back to port 5070.
    /// </summary>
    public int Port => TryParseUri(ListenUrl)?.Port ?? 5070;

    /// <summary>
    /// Resolves a parseable absolute URI from a configured listen URL. `+` and `*`
    /// wildcard hosts (e.g. `http://+:5055`) are not accepted by `Uri`, so they are
    /// normalized to `0.0.0.0` before parsing.
    /// </summary>
    internal static Uri? TryParseUri(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        string normalized = url
            .Replace("://+", "://0.0.0.0", StringComparison.Ordinal)
            .Replace("://*", "://0.0.0.0", StringComparison.Ordinal);
        return Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri) ? uri : null;
    }
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1055:URI-like properties should not be strings",
    Justification = "Listen URLs follow the configuration convention used by ASP.NET and existing app settings.")]
public static class GuestMenuHosting
{
    /// <summary>
    /// StartsWithSegments matches "/guest" and "/guest/..." but not "/guestbook".
    /// </summary>
    private static bool IsGuestPath(HttpContext ctx)
        => ctx.Request.Path.StartsWithSegments("/guest");

    public static IServiceCollection AddPellenexGuestMenu(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<GuestMenuOptions>().Bind(configuration.GetSection(GuestMenuOptions.SectionName))
            .PostConfigure(o =>
            {
                // Defensive: a guest port that collides with a staff port is forced off and logged.
                if (o.Enabled && StaffPorts(configuration).Contains(o.Port))
                {
                    Serilog.Log.Error("GuestMenu:ListenUrl personel portuyla çakışıyor ({Port}); misafir menüsü kapatıldı.", o.Port);
                    o.Enabled = false;
                }
            });
        services.AddOptions<Pellenex.Application.Services.Catalog.GuestOrderingOptions>().Bind(configuration.GetSection(Pellenex.Application.Services.Catalog.GuestOrderingOptions.SectionName));
        services.AddSingleton<IGuestMenuSettingsStore, GuestMenuSettingsStore>();
        services.AddSingleton<IGuestMenuFirewall, NetshGuestMenuFirewall>();
        services.AddSingleton<QrMenuToggleLock>();
        services.Configure<RateLimiterOptions>(o =>
        {
            // Fixed one-minute window per caller IP; rejected /guest requests get a 429
            // with Retry-After (Problem JSON under /guest/v1, plain text elsewhere).
            o.AddPolicy(GuestMenuOptions.RateLimitPolicy, context =>
            {
                // Math.Max keeps the limit at least 1 even when PermitPerMinute is zero or
                // negative, since a fixed-window limiter needs a positive PermitLimit.
                int permit = Math.Max(1, context.RequestServices.GetRequiredService<IOptions<GuestMenuOptions>>().Value.PermitPerMinute);
                // All callers without a remote IP share a single bucket.
                string callerKey = context.Connection.RemoteIpAddress?.ToString() ?? "bilinmeyen-ip";
                return RateLimitPartition.GetFixedWindowLimiter("guest:" + callerKey, _ =>
                    new FixedWindowRateLimiterOptions { PermitLimit = permit, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 });
            });
            // The earlier handler is kept so rejections outside /guest behave as before.
            Func<OnRejectedContext, CancellationToken, ValueTask>? previous = o.OnRejected;
            o.OnRejected = async (rejected, ct) =>
            {
                HttpContext http = rejected.HttpContext;
                if (!IsGuestPath(http))
                {
                    if (previous is not null) await previous(rejected, ct).ConfigureAwait(false);
                    return;
                }

                http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                // 60 seconds is the full window length, an upper bound on the wait.
                http.Response.Headers.RetryAfter = "60";
                http.Response.Headers.CacheControl = "no-store";
                if (http.Request.Path.StartsWithSegments("/guest/v1"))
                {
                    await Results.Problem(
                        detail: "Çok fazla istek gönderildi. Lütfen biraz sonra tekrar deneyin.",
                        statusCode: StatusCodes.Status429TooManyRequests,
                        title: "Too many requests").ExecuteAsync(http).ConfigureAwait(false);
                }
                else
                {
                    http.Response.ContentType = "text/plain; charset=utf-8";
                    await http.Response.WriteAsync("Çok fazla istek gönderildi. Lütfen biraz sonra tekrar deneyin.", ct).ConfigureAwait(false);
                }
            };
        });
        return services;
    }

    /// <summary>
    /// Appends the guest listen URL to the staff listen URLs when the guest menu is
    /// enabled and its port does not collide with a staff port.
    /// </summary>
    public static string WithGuestListenUrl(string staffListenUrl, IConfiguration configuration)
    {
        GuestMenuOptions o = Read(configuration);
        // This reads raw configuration, where the PostConfigure override does not apply, so the
        // port collision check is repeated here.
        if (!o.Enabled || StaffPorts(configuration).Contains(o.Port)) return staffListenUrl;
        return staffListenUrl + ";" + o.ListenUrl;
    }

    /// <summary>
    /// Binds the guest listener: wildcard hosts on every interface, loopback hosts on
    /// localhost, otherwise the configured IP address.
    /// </summary>
    public static void ConfigureGuestListener(KestrelServerOptions kestrel, IConfiguration configuration)
    {
        GuestMenuOptions o = Read(configuration);
        // Same conditions as WithGuestListenUrl, so the listener is bound only when the URL would
        // also be appended.
        if (!o.Enabled || StaffPorts(configuration).Contains(o.Port)) return;
        Uri? uri = GuestMenuOptions.TryParseUri(o.ListenUrl);
        if (uri is null) return;
        string host = uri.Host;

        bool anyHost = host == "0.0.0.0" || host == "[::]";
        if (anyHost)
        {
            kestrel.ListenAnyIP(uri.Port);
            return;
        }
        if (uri.IsLoopback)
        {
            kestrel.ListenLocalhost(uri.Port);
            return;
        }
        // An IP literal is bound as given; a machine name is bound on every interface, as Kestrel
        // does for non-IP hosts in listen URLs.
        if (IPAddress.TryParse(uri.Host, out IPAddress? address)) kestrel.Listen(address, uri.Port);
        else kestrel.ListenAnyIP(uri.Port);
    }

    /// <summary>
    /// Keeps /guest routes on the guest port and every other route off it; a request
    /// on the wrong port (or on /guest while the guest menu is off) gets 404.
    /// </summary>
    public static IApplicationBuilder UseGuestMenuGate(this IApplicationBuilder app) => app.Use(async (ctx, next) =>
    {
        GuestMenuOptions o = ctx.RequestServices.GetRequiredService<IOptions<GuestMenuOptions>>().Value;
        // When the menu is off, no port counts as the guest port, so every /guest request falls
        // into the 404 below.
        bool onGuestPort = o.Enabled && ctx.Connection.LocalPort == o.Port;
        bool guestPath = IsGuestPath(ctx);
        // This rejects a /guest path on a staff port and any other path on the guest port.
        if (onGuestPort != guestPath)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        if (onGuestPort)
        {
            // Guest callers are anonymous: drop any credentials they send.
            ctx.Request.Headers.Remove("Authorization");
            ctx.Request.Headers.Remove("Cookie");
            // A guest must not pick the tenant through a header.
            ctx.Request.Headers.Remove("X-Tenant");
            // Browser hardening headers for guest pages.
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            // Guest responses are never cached.
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
        }
        await next().ConfigureAwait(false);
    });

    public static string BuildGuestUrl(HttpRequest staffRequest, GuestMenuOptions opts, string token)
        => GuestBaseUrl(staffRequest, opts) + "/guest/menu?t=" + Uri.EscapeDataString(token);

    /// <summary>
    /// Public tablet origin. Uses PublicBaseUrl when set; otherwise the staff request's
    /// host (a loopback host is replaced by the best LAN IPv4 address) on the guest port.
    /// IPv6 literals are bracketed.
    /// </summary>
    public static string GuestBaseUrl(HttpRequest staffRequest, GuestMenuOptions opts)
    {
        if (!string.IsNullOrWhiteSpace(opts.PublicBaseUrl))
            return opts.PublicBaseUrl.Trim().TrimEnd('/');

        string host = staffRequest.Host.Host;
        // A tablet cannot reach the staff machine through loopback, so a LAN address is used. If
        // none is found, the host stays "localhost".
        if (string.IsNullOrWhiteSpace(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip))
        {
            host = FirstLanIPv4() ?? "localhost";
        }
        // An IPv6 host needs brackets before a port can follow, e.g. "fe80::1" becomes
        // "[fe80::1]".
        if (host.Contains(':') && !host.StartsWith('['))
            host = "[" + host + "]";
        // Always plain http on the guest port, whatever scheme and port the staff request used.
        return $"http://{host}:{opts.Port}";
    }

    private static string? FirstLanIPv4() =>
        PickGuestLanAddress(LanAddressRanking.SystemCandidates())?.ToString();

    /// <summary>
    /// Picks the best-ranked LAN address for guest URLs.
    /// </summary>
    public static IPAddress? PickGuestLanAddress(IEnumerable<(IPAddress Address, bool Ipv4)> candidates) =>
        LanAddressRanking.Order(candidates).FirstOrDefault();

    private static GuestMenuOptions Read(IConfiguration configuration)
        => configuration.GetSection(GuestMenuOptions.SectionName).Get<GuestMenuOptions>() ?? new GuestMenuOptions();

    /// <summary>Reserved local API/realtime ports that the LAN guest listener must not take over.</summary>
    internal static HashSet<int> StaffPorts(IConfiguration configuration)
    {
        HashSet<int> ports = new();
        // Realtime defaults to port 5055 and TLS to 5056. An unparseable realtime URL adds no
        // port.
        if (GuestMenuOptions.TryParseUri(configuration["Realtime:ListenUrl"] ?? "http://0.0.0.0:5055") is { } rt)
            ports.Add(rt.Port);
        ports.Add(configuration.GetValue("Tls:HttpsPort", 5056));
        return ports;
    }
}
