/*
 * Limits what can be reached through the remote tunnel port. UseRemoteChannelAddress runs first:
 * for a request on the configured listen port it sets a marker in HttpContext.Items and accepts a
 * single client address from the CF-Connecting-IP header. It keeps that full address and replaces
 * the connection address with a reduced form. UseRemoteChannelGate acts only on marked requests:
 * it checks the split path against the Denied, Anonymous and DeviceAllowed rule tables, then
 * closes endpoints whose authorization metadata allows only Admin or Manager. The gate must run
 * after the address middleware, and after routing and authentication, otherwise GetEndpoint
 * returns null and ctx.User is unauthenticated.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// Uzak hattin sinir koprusu. Cloudflare Tunnel uygulamaya yerel olarak baglanir; bu nedenle
/// istegin kaynagi baglanti IP'sinden degil, Cloudflare'in ilettigi orijinal istemci IP
/// basligindan alinir. Baslik gecerli bir tek adres degilse istek reddedilir.
/// </summary>
public static class RemoteChannel
{
    /// <summary>Cloudflare Tunnel'in ilettigi orijinal istemci IP basligi.</summary>
    public const string ClientIpHeader = "CF-Connecting-IP";

    /// <summary>
    /// The presence of this Items key, set by UseRemoteChannelAddress, is the only marker of a
    /// remote request; its value is never read.
    /// </summary>
    private const string ItemKey = "Pellenex.RemoteChannel";
    /// <summary>
    /// Holds the full forwarded address, because the connection address is later overwritten with
    /// the reduced form from LimitAddress.
    /// </summary>
    private const string OriginalIpKey = "Pellenex.RemoteChannel.ClientIp";

    public static bool IsRemote(HttpContext ctx) => ctx.Items.ContainsKey(ItemKey);

    /// <summary>Uzak hattin gercek kaynak adresi; hat degilse baglanti adresi.</summary>
    public static IPAddress OriginalClientIp(HttpContext ctx)
        => ctx.Items.TryGetValue(OriginalIpKey, out var ip)
            && ip is IPAddress limited
                ? limited
                : ctx.Connection.RemoteIpAddress!;

    // --- Yol desenleri ('*' tek segmenti, '/' ayirici; buyuk-kucuk harf farki yok) ------
    private static readonly string[] Get = { "GET", "HEAD" };
    /// <summary>
    /// Method lists for the rules; Get also admits HEAD, and a rule with null methods admits any
    /// method.
    /// </summary>
    private static readonly string[] Post = { "POST" };
    private static readonly string[] Put = { "PUT" };
    private static readonly string[] Patch = { "PATCH" };
    private static readonly string[] Delete = { "DELETE" };

    /// <summary>Uzak hatta ASLA erisilmeyen alanlar; her desen altindaki her seyi kapsar.</summary>
    private static readonly Rule[] Denied =
    {
        P("/api/v1/admin"),
        P("/api/v1/license"),
        P("/api/v1/setup"),
        P("/api/v1/system"),
        P("/api/v1/settings"),
        P("/api/v1/sync"),
        P("/api/v1/hq"),
        P("/api/v1/users"),
        P("/api/v1/integrations"),
        P("/api/v1/ai"),
        P("/api/v1/support"),
        P("/api/v1/devices/network"),
        P("/api/v1/devices/lan-cert"),
        P("/api/v1/devices/pairing-codes"),
        P("/api/v1/devices/server-info"),
        // Masa yonetimi uzak hatta kapali
        P("/api/v1/tables/management"),
        // Gelistirici arayuzu uzak hatta kapali
        P("/swagger"),
        // Misafir ucu anonim oldugu icin uzak hatta kapali
        P("/guest")
    };

    /// <summary>
    /// Kept as a field because it sits in Anonymous and the gate also matches it on its own to
    /// apply the pairing rate limit.
    /// </summary>
    private static readonly Rule PairRule = E(Post, "/api/v1/devices/pair");

    /// <summary>Uzak hatta kimlik olmadan calisan, eslestirme oncesi ve acik ekranlar.</summary>
    private static readonly Rule[] Anonymous =
    {
        // Garson tabletinin girecegi gomulu arayuz rotasi
        P("/garson", Get),
        PairRule,
        E(Post, "/api/v1/devices/token"),
        E(Get, "/")
    };

    /// <summary>Cihaz tokeniyle gelen uzak garson cihazlarinin erisebildigi uclar.</summary>
    private static readonly Rule[] DeviceAllowed =
    {
        E(null, "/hub"),
        E(Post, "/hub/negotiate"),
        E(Get, "/api/v1/devices/me/users"),
        E(Post, "/api/v1/devices/me/login"),
        E(Get, "/api/v1/devices/me/endpoint"),
        E(Post, "/api/v1/devices/me/draft-takeovers"),
        E(Get, "/api/v1/catalog/products"),
        E(Get, "/api/v1/catalog/menu-info"),
        E(Get, "/api/v1/catalog/categories"),
        E(Get, "/api/v1/catalog/modifier-groups"),
        E(Get, "/api/v1/catalog/tables"),
        E(Get, "/api/v1/sales/table-summaries"),
        E(Get, "/api/v1/sales/table/*/open"),
        E(Get, "/api/v1/sales/*/bill-groups"),
        E(Post, "/api/v1/sales/restoran/add-items"),
        E(Get, "/api/v1/sales/restoran/*/snapshot"),
        E(Post, "/api/v1/sales/restoran/*/fire"),
        E(Post, "/api/v1/sales/restoran/*/request-bill"),
        E(Post, "/api/v1/sales/restoran/*/move"),
        E(Post, "/api/v1/sales/restoran/*/items/*/void"),
        E(Get, "/api/v1/adjustment-reasons"),
        E(Post, "/api/v1/approvals"),
        E(Get, "/api/v1/commands/*"),
        E(Get, "/api/v1/kitchen/service-queue"),
        E(Post, "/api/v1/kitchen/items/*/pickup"),
        E(Post, "/api/v1/kitchen/items/*/deliver"),
        E(Get, "/api/v1/visits/open"),
        E(Patch, "/api/v1/visits/*"),
        E(Post, "/api/v1/visits/*/waiter"),
        E(Post, "/api/v1/tables/*/visit"),
        E(Get, "/api/v1/tables/*/visit/waiter-history"),
        // QR siparis kabulu/red + masa cagrisi garson/kasa akisi
        E(Get, "/api/v1/qr-orders"),
        E(Post, "/api/v1/qr-orders/*/accept"),
        E(Post, "/api/v1/qr-orders/*/reject"),
        E(Get, "/api/v1/table-calls"),
        E(Post, "/api/v1/table-calls/*/acknowledge"),
        // Masa taslaklari
        E(Get, "/api/v1/table-drafts"),
        E(Get, "/api/v1/table-drafts/*"),
        E(Put, "/api/v1/table-drafts/*"),
        E(Delete, "/api/v1/table-drafts/*")
    };

    /// <summary>
    /// Sinir muhafizi: uzak hattan gelen istek once reddedilen alanlara, sonra anonim
    /// istisnalara, en son cihaz tokeni ve izinli uclara karsi denetlenir. Yonetim rolu
    /// gerektiren uclar kapali tutulur; eslestirme istekleri ayrica hiz sinirina tabidir.
    /// </summary>
    public static IApplicationBuilder UseRemoteChannelGate(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            // Requests without the marker, such as LAN ones, pass through untouched.
            if (!IsRemote(ctx))
            {
                await next(ctx).ConfigureAwait(false);
                return;
            }

            var method = ctx.Request.Method;
            // Empty segments are dropped, so "//api/v1//admin/" splits to [api, v1, admin] and
            // still hits the Denied prefix.
            var path = Segments(ctx.Request.Path.Value);

            var decision = Evaluate(ctx, method, path);
            // The endpoint check runs only for Allow, so an anonymous or device-allowed route
            // whose metadata allows only Admin or Manager still ends as 403.
            if (decision == Decision.Allow && await RequiresManagementRoleAsync(ctx).ConfigureAwait(false))
            {
                decision = Decision.Forbidden;
            }
            switch (decision)
            {
                case Decision.Allow:
                    // Pairing is in Anonymous, so these requests carry no token and are counted
                    // only by the RemotePairLimiter resolved here.
                    if (PairRule.Matches(method, path))
                    {
                        var pairLimiter = ctx.RequestServices.GetRequiredService<RemotePairLimiter>();
                        // The lease is disposed when the block ends, before next runs; a refused
                        // lease ends the request with a 429 problem response.
                        using (var lease = pairLimiter.TryAcquire())
                        {
                            if (!lease.IsAcquired)
                            {
                                // Retry-After is a fixed 60 seconds, whatever window length is
                                // configured.
                                ctx.Response.Headers.RetryAfter = "60";
                                await Results.Problem(
                                    "İnternet üzerinden çok fazla eşleştirme denemesi yapıldı. Biraz sonra tekrar deneyin ya da işletme ağından eşleştirin.",
                                    statusCode: StatusCodes.Status429TooManyRequests,
                                    title: "Too many requests").ExecuteAsync(ctx).ConfigureAwait(false);
                                return;
                            }
                        }
                    }
                    await next(ctx).ConfigureAwait(false);
                    break;
                case Decision.Unauthorized:
                    // Only the status is set; the body stays empty and next is not called.
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    break;
                default:
                    await Forbidden(ctx, "Bu işlem internet üzerinden yapılamaz; işletme ağından bağlanın.")
                        .ConfigureAwait(false);
                    break;
            }
        });

    /// <summary>
    /// Order matters: Denied wins over everything, so a route that is both denied and anonymous is
    /// refused, and Anonymous comes before the identity check so pairing and the waiter UI work
    /// without a token.
    /// </summary>
    private static Decision Evaluate(HttpContext ctx, string method, string[] path)
    {
        if (Any(Denied, method, path))
        {
            return Decision.Forbidden;
        }
        if (Any(Anonymous, method, path))
        {
            return Decision.Allow;
        }
        // An unauthenticated user gets 401 here, while every later refusal is 403.
        if (ctx.User.Identity?.IsAuthenticated != true)
        {
            return Decision.Unauthorized;
        }
        // device_id talebi olmayan kullanici tokeni (masaustu) uzak hattan gecemez.
        if (!Guid.TryParse(ctx.User.FindFirst("device_id")?.Value, out _))
        {
            // The claim must parse as a Guid; a present but malformed device_id is refused the
            // same way as a missing one.
            return Decision.Forbidden;
        }
        // Device tokens reach only DeviceAllowed entries; every other path gets 403.
        return Any(DeviceAllowed, method, path) ? Decision.Allow : Decision.Forbidden;
    }

    /// <summary>
    /// Ucun yalnizca Admin/Manager rollerine ya da Management politikasina bagli olup
    /// olmadigini soyler; rolsuz [Authorize] uclari etkilenmez.
    /// </summary>
    public static async Task<bool> RequiresManagementRoleAsync(HttpContext ctx)
    {
        // With no endpoint, for example when no route matched, the result is false and the request
        // is not closed on roles.
        var endpoint = ctx.GetEndpoint();
        return endpoint != null
            && await RequiresManagementRoleAsync(
                    endpoint,
                    ctx.RequestServices.GetService<IAuthorizationPolicyProvider>())
                .ConfigureAwait(false);
    }

    public static async Task<bool> RequiresManagementRoleAsync(
        Endpoint endpoint,
        IAuthorizationPolicyProvider? policies)
    {
            // Requirements are collected from attached policy objects and from resolved named
            // policies, then checked together at the end.
            var requirements = new List<IAuthorizationRequirement>();
            foreach (var policy in endpoint.Metadata.GetOrderedMetadata<AuthorizationPolicy>())
            {
                requirements.AddRange(policy.Requirements);
            }
            foreach (var authorize in endpoint.Metadata.GetOrderedMetadata<IAuthorizeData>())
            {
                // Roles are comma separated; "Admin, Manager" counts as management only, while
                // "Admin,Waiter" does not, so any non-management role keeps the endpoint open.
                if (!string.IsNullOrWhiteSpace(authorize.Roles)
                    && IsManagementOnly(authorize.Roles.Split(',')))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(authorize.Policy))
                {
                    // The Management policy name closes the endpoint directly, without asking the
                    // provider.
                    if (string.Equals(authorize.Policy, "Management", StringComparison.Ordinal))
                    {
                        return true;
                    }
                    // Without a policy provider, other named policies are not resolved and add no
                    // requirements.
                    var policy = policies is null
                        ? null
                        : await policies.GetPolicyAsync(authorize.Policy).ConfigureAwait(false);
                    if (policy != null)
                    {
                        requirements.AddRange(policy.Requirements);
                    }
                }
            }
            // True if any one roles requirement allows only Admin or Manager; an endpoint with
            // only an authenticated-user requirement yields false.
            return requirements.OfType<RolesAuthorizationRequirement>()
                .Any(r => IsManagementOnly(r.AllowedRoles));
    }

    private static bool IsManagementOnly(IEnumerable<string> roles)
    {
        // Names are trimmed and empty entries are dropped, so a roles string made only of commas
        // gives no names.
        var allowed = roles.Select(r => r.Trim())
            .Where(r => r.Length > 0)
            .ToList();
        // An empty list counts as false, not as vacuously true; the comparison ignores case, so
        // "admin" counts.
        return allowed.Count > 0
            && allowed.All(r => string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r, "Manager", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yol reddedilen alanlarda degilse ve cihaz izinli uclarindan biriyle eslesiyorsa true.
    /// </summary>
    public static bool IsDeviceAllowed(string method, string? path)
    {
        // Uses the same Denied and DeviceAllowed tables as the gate but skips the anonymous list
        // and the identity and role checks; a null path is treated as the root.
        var segments = Segments(path);
        return !Any(Denied, method, segments) && Any(DeviceAllowed, method, segments);
    }

    /// <summary>Tunel portundan gelen istegi isaretler ve kaynak adresini Cloudflare basligindan alir.</summary>
    public static IApplicationBuilder UseRemoteChannelAddress(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            // A request is treated as remote only when the feature is enabled and the request
            // arrived on the configured listen port; the header alone never marks it.
            var options = ctx.RequestServices.GetRequiredService<IOptions<RemoteAccessOptions>>().Value;
            // Yerel/LAN istekleri: dokunma.
            if (!options.Enabled || ctx.Connection.LocalPort != options.ListenPort)
            {
                await next(ctx).ConfigureAwait(false);
                return;
            }

            // Tunel portundan gelindi; IsRemote bu isareti okur.
            ctx.Items[ItemKey] = true;
            // The marker is set before this check, so a request refused here still counts as
            // remote; a missing, list-valued, loopback or unspecified header value gets 403.
            if (!TryParseClientIp(ctx.Request.Headers[ClientIpHeader].ToString(), out var forwarded))
            {
                await Forbidden(ctx, "Bu bağlantı yalnız Pellenex uzak erişim tüneli üzerinden kullanılabilir.")
                    .ConfigureAwait(false);
                return;
            }

            ctx.Items[OriginalIpKey] = forwarded;
            // Later readers of RemoteIpAddress see the reduced form, for example
            // 2001:db8:1:2:3:4:5:6 becomes 2001:db8:1:2::, while OriginalClientIp returns the full
            // address.
            ctx.Connection.RemoteIpAddress = LimitAddress(forwarded);
            // Tunelden gelen istekte diger vekil basliklari yok sayilir.
            ctx.Request.Headers.Remove("X-Forwarded-For");
            // After these removals, later code sees no client-supplied X-Forwarded-For or
            // X-Real-IP value on a tunnel request.
            ctx.Request.Headers.Remove("X-Real-IP");
            await next(ctx).ConfigureAwait(false);
        });

    /// <summary>IPv4 eslenmis IPv6'yi IPv4'e cevirir; IPv6 adresini /64 onekine indirger.</summary>
    public static IPAddress LimitAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            return ip.MapToIPv4();
        }
        if (ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return ip;
        }

        var bytes = ip.GetAddressBytes();
        // Zeroing the last 8 of the 16 bytes keeps only the /64 prefix, so every address in one
        // /64 reduces to the same value.
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes);
    }

    /// <summary>
    /// Basliktaki tek kaynak adresi ayristirir; liste, loopback ve bos/belirsiz adresleri reddeder.
    /// </summary>
    public static bool TryParseClientIp(string? value, out IPAddress ip)
    {
        // On failure the out value is IPAddress.None.
        ip = IPAddress.None;
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 45 || trimmed.Contains(','))
        {
            return false;
        }

        if (!IPAddress.TryParse(trimmed, out var parsed))
        {
            return false;
        }
        if (parsed.IsIPv4MappedToIPv6)
        {
            parsed = parsed.MapToIPv4();
        }
        // The last test refuses IPv6 addresses whose /64 prefix is all zeros, such as ::5, since
        // LimitAddress would reduce them to ::.
        if (IPAddress.IsLoopback(parsed)
            || parsed.Equals(IPAddress.Any)
            || parsed.Equals(IPAddress.IPv6Any)
            || (parsed.AddressFamily == AddressFamily.InterNetworkV6
                && LimitAddress(parsed).Equals(IPAddress.IPv6Any)))
        {
            return false;
        }
        // The returned address is not reduced; UseRemoteChannelAddress applies LimitAddress
        // itself.
        ip = parsed;
        return true;
    }

    private static Task Forbidden(HttpContext ctx, string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden")
            .ExecuteAsync(ctx);

    private enum Decision
    {
        Allow,
        Unauthorized,
        Forbidden
    }

    // --- Dahili desenler --------------------------------------------------------------
    private static string[] Segments(string? path) =>
        (path ?? "/").Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// E builds an exact rule: the path must have as many segments as the pattern.
    /// </summary>
    private static Rule E(string[]? methods, string pattern) =>
        new(Split(pattern), methods, Prefix: false);

    /// <summary>
    /// P builds a prefix rule that also matches longer paths, so P("/api/v1/admin") covers
    /// /api/v1/admin/x but not /api/v1/administrator, because segments are compared whole.
    /// </summary>
    private static Rule P(string pattern, string[]? methods = null) =>
        new(Split(pattern), methods, Prefix: true);

    /// <summary>
    /// The pattern "/" splits to no segments, so E(Get, "/") matches only the root path.
    /// </summary>
    private static string[] Split(string pattern) =>
        pattern.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Returns true on the first matching rule; the order within a table does not change the
    /// result.
    /// </summary>
    private static bool Any(Rule[] rules, string method, string[] path)
    {
        foreach (var r in rules)
        {
            if (r.Matches(method, path))
            {
                return true;
            }
        }
        return false;
    }

    private sealed record Rule(string[] Segments, string[]? Methods, bool Prefix)
    {
        public bool Matches(string method, string[] path)
        {
            // Null Methods admits any method, as for /hub; the method comparison ignores case.
            if (Methods != null && !Methods.Contains(method, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            // A shorter path never matches, and an exact rule also refuses a longer one.
            if (path.Length < Segments.Length || (!Prefix && path.Length != Segments.Length))
            {
                return false;
            }
            for (var i = 0; i < Segments.Length; i++)
            {
                if (Segments[i] != "*"
                    && !string.Equals(Segments[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
