/*
 * Serves the anonymous guest QR menu as JSON, as an HTML page and as a logo image, all keyed by
 * the token in the t query string. Each handler checks the token's form first, then walks the
 * registered tenants in registry order, opening that tenant's background scope and a fresh service
 * scope for each one, and stops at the first tenant that recognises the token. ResolveAsync is
 * shared by the two menu routes, whose handlers map its status to 200, 503 or 404. A tenant that
 * throws is logged and skipped, while cancellation is not caught and ends the request.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.Catalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellenex.Api.Guest;

/// <summary>
/// Misafir QR menüsü: anonim, yalnız okuma, hız sınırlı. Token sorguda (?t=)
/// taşınır; kiracılar sırayla taranır ve token'ı tanıyan kiracının menüsü döner.
/// Bozuk veya tanınmayan token 404, kiracı okuma hatası 503 verir.
/// </summary>
public static class GuestMenuEndpoints
{
    public static IEndpointRouteBuilder MapGuestMenuEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits anonymous access, the rate-limit policy named
        // GuestMenuRateLimit and exclusion from the API description.
        var group = app.MapGroup("/guest").AllowAnonymous()
            .RequireRateLimiting("GuestMenuRateLimit")
            .ExcludeFromDescription();

        group.MapGet("/v1/menu", async (
            string? t,
            IServiceScopeFactory scopes,
            ITenantRegistry registry,
            IBackgroundTenantScope background,
            ILoggerFactory logs,
            CancellationToken ct) =>
        {
            var result = await ResolveAsync(t, scopes, registry, background, logs, ct).ConfigureAwait(false);
            // NotPublished covers both a tenant reporting it and the case where no tenant matched
            // but at least one failed to read; any other status, including an invalid token,
            // becomes a 404 with the same text the HTML page uses.
            return result.Status switch
            {
                GuestMenuStatus.Ok => Results.Ok(result.Menu),
                GuestMenuStatus.NotPublished => Results.Problem(
                    "Menü güncelleniyor, lütfen basılı menüyü isteyin.",
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "Service unavailable"),
                _ => Results.Problem(
                    "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Not found"),
            };
        });

        // Aynı çözümlemenin HTML yüzü: QR bağlantısının telefonda açtığı sayfa.
        group.MapGet("/menu", async (
            string? t,
            IServiceScopeFactory scopes,
            ITenantRegistry registry,
            IBackgroundTenantScope background,
            ILoggerFactory logs,
            HttpContext http,
            CancellationToken ct) =>
        {
            var result = await ResolveAsync(t, scopes, registry, background, logs, ct).ConfigureAwait(false);

            var res = http.Response;
            // This page's policy allows only inline styles and same-origin images, which is what
            // lets the logo URL built below load; scripts and all other sources are blocked.
            res.Headers.ContentSecurityPolicy =
                "default-src 'none'; style-src 'unsafe-inline'; img-src 'self'; " +
                "base-uri 'none'; form-action 'self'; frame-ancestors 'none'";
            res.Headers.Vary = "Accept-Language"; // cevap misafirin diline göre değişir
            var theme = result.Theme;
            // The logo link exists only when the theme reports a logo; theme is null on non-Ok
            // results, and the property pattern treats that as no logo. The v value changes the
            // URL whenever LogoVersion changes, e.g. version 3 gives "&v=3", but the logo handler
            // never reads it.
            var logoUrl = theme is { HasLogo: true } && t is not null
                ? "/guest/assets/logo?t=" + Uri.EscapeDataString(t) + "&v=" +
                  theme.LogoVersion.ToString(CultureInfo.InvariantCulture)
                : null;

            // Dil tercihi: ?lang, yanında Accept-Language.
            var lang = http.Request.Query["lang"].FirstOrDefault();
            var acceptLanguage = http.Request.Headers.AcceptLanguage.ToString();
            // These caps limit how many f and x query values reach the view: with five f values
            // only the first four are used, and x values after the fourteenth are dropped.
            const int IncludeFilterCap = 4;
            const int ExcludeFilterCap = 14;

            // The view also receives this page's own URL rebuilt from the escaped token, with an
            // empty token when t is null.
            var (statusCode, html) = result.Status switch
            {
                GuestMenuStatus.Ok => (StatusCodes.Status200OK,
                    GuestMenuHtmlRenderer.Render(
                        result.Menu!,
                        result.Theme,
                        logoUrl,
                        null,
                        GuestMenuView.From(
                            result.Menu!, lang, acceptLanguage,
                            http.Request.Query["f"].Take(IncludeFilterCap),
                            http.Request.Query["x"].Take(ExcludeFilterCap),
                            GuestMenuHtmlRenderer.E("/guest/menu?t=" + Uri.EscapeDataString(t ?? string.Empty))))),
                GuestMenuStatus.NotPublished => (StatusCodes.Status503ServiceUnavailable,
                    GuestMenuHtmlRenderer.RenderMessage(
                        "Menü güncelleniyor",
                        "Menü güncelleniyor, lütfen basılı menüyü isteyin.")),
                _ => (StatusCodes.Status404NotFound,
                    GuestMenuHtmlRenderer.RenderMessage(
                        "Menü bağlantısı geçersiz",
                        "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.")),
            };
            return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, statusCode);
        });

        // Logo: ayrı handler; token sorguda, kiracılar menüdeki gibi taranır.
        group.MapGet("/assets/logo", async (
            string? t,
            IServiceScopeFactory scopes,
            ITenantRegistry registry,
            IBackgroundTenantScope background,
            ILoggerFactory logs,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Set before the token check so that the 404 answers carry nosniff too.
            http.Response.Headers.XContentTypeOptions = "nosniff";
            // Bozuk token, bulunamayan logoyla aynı boş 404'ü alır.
            if (!QrMenuTokenCodec.IsWellFormed(t)) return Results.NotFound();

            // Tenants are tried in registry order and the first non-null logo is returned.
            foreach (var tenant in registry.All)
            {
                try
                {
                    using (background.Begin(tenant.Code))
                    {
                        // The scope is created inside Begin, so GetGuestThemeService is resolved
                        // while that tenant is active, and it is disposed before the next tenant
                        // is tried.
                        await using var scope = scopes.CreateAsyncScope();
                        var getTheme = scope.ServiceProvider.GetRequiredService<GetGuestThemeService>();
                        var logo = await getTheme.GetLogoAsync(t, ct).ConfigureAwait(false);
                        if (logo is not null)
                            return Results.File(logo.Data, logo.ContentType);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Here a failure is only logged: unlike ResolveAsync, a failing tenant still
                    // ends in a plain 404 when no other tenant returns the logo.
                    logs.CreateLogger("Pellenex.Api.Guest").LogWarning(
                        ex, "Misafir logosu okunamadı (tenant {Tenant}).", tenant.Code);
                }
            }
            return Results.NotFound();
        });

        return app;
    }

    /// <summary>
    /// Token → kiracı → menü. Bozuk token veya hiçbir kiracının tanımadığı token
    /// Invalid döner; tanıyan kiracı yokken en az bir kiracı okunamadıysa Updating.
    /// Her kiracı arka plan kiracı kapsamında ve ayrı bir servis kapsamında okunur.
    /// </summary>
    private static async Task<GuestMenuLookup> ResolveAsync(
        string? token,
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope background,
        ILoggerFactory logs,
        CancellationToken ct)
    {
        // A malformed token is rejected before any tenant scope is opened.
        if (!QrMenuTokenCodec.IsWellFormed(token)) return GuestMenuLookup.Invalid;

        // Records whether any tenant threw, to tell "no tenant knows this token" apart from "some
        // tenant could not answer".
        var failed = false;
        foreach (var tenant in registry.All)
        {
            try
            {
                using (background.Begin(tenant.Code))
                {
                    await using var scope = scopes.CreateAsyncScope();
                    var lookup = await scope.ServiceProvider.GetRequiredService<GetGuestMenuService>()
                        .ExecuteAsync(token, ct).ConfigureAwait(false);
                    // Only InvalidToken means "not this tenant"; any other status, such as Ok or
                    // NotPublished, is returned at once and later tenants are not tried.
                    if (lookup.Status != GuestMenuStatus.InvalidToken) return lookup;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed = true;
                logs.CreateLogger("Pellenex.Api.Guest").LogWarning(
                    ex, "Misafir menüsü okunamadı (tenant {Tenant}).", tenant.Code);
            }
        }

        // Example: with three tenants where the first throws and the other two return
        // InvalidToken, the result is NotPublished (503) rather than Invalid (404), since the
        // failing tenant may be the one holding the token.
        return failed
            ? new GuestMenuLookup(GuestMenuStatus.NotPublished, null, null, null)
            : GuestMenuLookup.Invalid;
    }
}
