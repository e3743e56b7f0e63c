using System.IO;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Pellenex.Api.Guest;

/// <summary>
/// Mobil garson web uygulaması: /garson altında, lisans geçidinin ardında
/// statik dosyalar ve SPA kabuğu olarak servis edilir.
/// </summary>
public static class GarsonWebHosting
{
    public const string RequestPath = "/garson";

    public const string ContentSecurityPolicy =
        "default-src 'self'; script-src 'self' 'wasm-unsafe-eval'; " +
        "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; " +
        "font-src 'self' data:; connect-src 'self' ws: wss:; worker-src 'self' blob:; " +
        "object-src 'none'; base-uri 'self'; frame-ancestors 'none'; form-action 'self'";

    public static IApplicationBuilder UseGarsonWeb(
        this IApplicationBuilder app, GarsonWebOptions options,
        ILogger? logger = null, bool bypassLicenseInDebug = true)
    {
        if (!options.Enabled) return app;

        var root = options.ResolveRoot();
        if (!File.Exists(Path.Combine(root, "index.html")))
        {
            logger?.LogInformation(
                "Garson web klasörü yok ({Root}); /garson/ servis edilmiyor.", root);
            return app;
        }

        var files = new PhysicalFileProvider(root);
        logger?.LogInformation(
            "Garson web servis ediliyor: {Root} -> {Path}/", root, RequestPath);

        app.Map(RequestPath, branch =>
        {
            branch.Use(async (ctx, next) =>
            {
                var headers = ctx.Response.Headers;
                headers["Content-Security-Policy"] = ContentSecurityPolicy;
                headers.XContentTypeOptions = "nosniff";
                headers["Referrer-Policy"] = "no-referrer";
                headers["X-Frame-Options"] = "DENY";
                headers.CacheControl = "no-cache";

                // Lisans geçidi: geçersiz lisans veya eksik modülde 403 + açıklama sayfası.
                var gateResult = EvaluateGate(ctx, bypassLicenseInDebug);
                if (gateResult is not null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.WriteAsync(gateResult).ConfigureAwait(false);
                    return;
                }

                // "/garson" tam yol eşleşmesi: trailing slash'e yönlendir.
                if (!ctx.Request.Path.HasValue) { ctx.Response.Redirect("/garson/", permanent: false); return; }

                await next(ctx).ConfigureAwait(false);
            });

            // Asset'ler statik dosya olarak; bilinmeyen uzantılar servis edilmez.
            branch.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                ServeUnknownFileTypes = false
            });

            // SPA kabuğu: her uzantısız client-side yol index.html döner.
            branch.Run(async ctx =>
            {
                var path = ctx.Request.Path.Value ?? "/";
                // SPA fallback yalnız GET/HEAD gezinmesi içindir; diğer metotlar ve
                // uzantılı (eksik asset) yollar 404 alır.
                var isNavigation = HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method);
                if (!isNavigation || Path.HasExtension(path))
                {
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound; return;
                }
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.SendFileAsync(files.GetFileInfo("index.html"))
                    .ConfigureAwait(false);
            });
        });

        return app;
    }

    /// <summary>
    /// Lisans geçidi içeriği (null = izin).
    /// </summary>
    private static string? EvaluateGate(HttpContext ctx, bool bypassLicenseInDebug) =>
        CheckLicense(ctx.RequestServices.GetRequiredService<ILicenseService>());

    /// <summary>
    /// Lisans geçersizse veya restoran modülü yoksa engel sayfasının HTML'i;
    /// aksi hâlde null.
    /// </summary>
    public static string? CheckLicense(ILicenseService license)
    {
        if (!license.IsValid)
        {
            var reason = System.Net.WebUtility.HtmlEncode(license.InvalidReason ?? "Geçerli bir lisans bulunamadı.");
            return Page("Pellenex lisansı geçersiz",
                $"Pellenex Garson web kullanılamıyor: lisans geçersiz. {reason}");
        }

        if (!license.HasModule(LicenseModule.Restaurant))
            return Page("Restoran lisansı gerekli",
                "Pellenex Garson web, restoran lisansı gerektirir.");

        return null;
    }

    private static string Page(string title, string message)
    {
        return "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            $"<title>{title}</title><style>body{{font-family:system-ui,sans-serif;display:flex;" +
            "min-height:100vh;align-items:center;justify-content:center;margin:0;" +
            "background:#f5f5f5;color:#222}main{max-width:28rem;padding:2rem;text-align:center}</style>" +
            $"</head><body><main><h1>{title}</h1><p>{message}</p></main></body></html>";
    }
}
