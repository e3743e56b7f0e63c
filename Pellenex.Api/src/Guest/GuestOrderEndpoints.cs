/*
 * Maps an anonymous, rate-limited "/guest" route group for QR table ordering: an HTML page with
 * its embedded script, plus JSON endpoints to open a guest session, read its status, submit order
 * lines and call staff. A group filter answers 404 unless both the guest ordering and guest menu
 * options are enabled. Requests carry no tenant, so each data endpoint passes its work to
 * InTenantsAsync, which runs it inside each registered tenant in turn until one returns a result
 * the endpoint's miss predicate does not reject. After a session opens, the client sends its
 * secret in the session header, and service errors become problem responses through GuestProblem.
 */
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.Catalog;
using Pellenex.Shared.Results;

namespace Pellenex.Api.Guest;

/// <summary>
/// QR sipariş uçları: misafir masa sayfası, sayfa betiği, seans açma, durum, sipariş isteği ve
/// masa çağrısı. Uçlar anonimdir, hız sınırlıdır ve özellik kapalıyken 404 döner.
/// </summary>
public static class GuestOrderEndpoints
{
    /// <summary>
    /// The status, request and call endpoints read the session secret from this header. A missing
    /// header becomes an empty string, which is passed on to the services unchanged.
    /// </summary>
    public const string SessionHeader = "X-Guest-Session";

    /// <summary>
    /// Detail text for the 503 returned when no tenant finished the work, because every attempt
    /// threw.
    /// </summary>
    public const string ServiceUnavailable =
        "Sipariş isteği şu an alınamıyor. Lütfen garsonunuzu çağırın.";

    public static IEndpointRouteBuilder MapGuestOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group inherits anonymous access and the "GuestMenuRateLimit"
        // policy.
        var group = app.MapGroup("/guest").AllowAnonymous().RequireRateLimiting("GuestMenuRateLimit");
        // Leaves the guest routes out of generated endpoint descriptions such as OpenAPI.
        group.ExcludeFromDescription();

        group.AddEndpointFilter(async (ctx, next) =>
        {
            var sp = ctx.HttpContext.RequestServices;
            // Both flags are read from the request's services on every call. If either is false,
            // the route returns 404 before its handler runs.
            var enabled = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<GuestOrderingOptions>>().Value.Enabled
                && sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<GuestMenuOptions>>().Value.Enabled;
            return enabled ? await next(ctx) : Results.NotFound();
        });

        // Misafir masa sayfası; token tanınırsa işletmenin temasıyla çizilir
        group.MapGet("/order", async (string t, IServiceScopeFactory scopes, ITenantRegistry registry,
            IBackgroundTenantScope background, ILoggerFactory logs, HttpContext http, CancellationToken ct) =>
        {
            // Sayfa yalnız kendi kaynağındaki betiği ve satır içi stili çalıştırabilir
            http.Response.Headers.ContentSecurityPolicy =
                "default-src 'none'; script-src 'self'; connect-src 'self'; style-src 'unsafe-inline'; " +
                "img-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

            // The theme stays null if the token is malformed, every tenant attempt throws, or no
            // tenant knows the token. In that last case the last miss returned is itself null. The
            // page is rendered either way.
            GuestMenuTheme? theme = null;
            // This shape check skips querying every tenant for a token that cannot be valid.
            if (QrMenuTokenCodec.IsWellFormed(t))
            {
                var gathered = await InTenantsAsync(scopes, registry, background, logs,
                    tenantSp => tenantSp.GetRequiredService<GetGuestThemeService>().GetThemeAsync(t, ct),
                    hit => hit is null, ct).ConfigureAwait(false);
                if (!gathered.Failed) theme = gathered.Value;
            }

            return Results.Content(
                GuestOrderPage.Render(theme), "text/html; charset=utf-8", System.Text.Encoding.UTF8);
        });

        // Sayfa betiği, gömülü kaynaktan sunulur
        group.MapGet("/assets/order.js", () => Results.Content(
            Script.Value, "text/javascript; charset=utf-8", System.Text.Encoding.UTF8));

        // A null body passes a null token to each tenant's service. InvalidToken counts as a miss,
        // so the first tenant that returns any other status decides the response.
        group.MapPost("/v1/order/session", async (GuestSessionBody? body, IServiceScopeFactory scopes,
            ITenantRegistry registry, IBackgroundTenantScope background, ILoggerFactory logs, CancellationToken ct) =>
        {
            var token = body?.T;
            var gathered = await InTenantsAsync(scopes, registry, background, logs,
                tenantSp => tenantSp.GetRequiredService<QrGuestOrderService>().OpenSessionAsync(token, ct),
                r => r.Status == QrSessionOpenStatus.InvalidToken, ct).ConfigureAwait(false);
            if (gathered.Failed) return Problem(503, ServiceUnavailable);

            var result = gathered.Value;
            // Only Opened returns the SessionSecret the client must send in the session header
            // later. Any other status, including InvalidToken after every tenant missed, gets the
            // generic 404.
            return result.Status switch
            {
                QrSessionOpenStatus.Opened => Results.Ok(new
                {
                    Status = result.Status.ToString(),
                    result.Message,
                    result.SessionSecret,
                    result.ExpiresAtUtc,
                    result.TableLabel,
                    nextStep = "Hesap için garsonunuzu çağırın.",
                }),
                QrSessionOpenStatus.NotTableToken or QrSessionOpenStatus.TableNotOpen => Results.Ok(new
                {
                    Status = result.Status.ToString(),
                    result.Message,
                    nextStep = "Hesap için garsonunuzu çağırın.",
                }),
                QrSessionOpenStatus.TooManySessions => Problem(409, result.Message!),
                _ => Problem(404,
                    "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin."),
            };
        });

        group.MapGet("/v1/order/status", async (HttpContext http, IServiceScopeFactory scopes,
            ITenantRegistry registry, IBackgroundTenantScope background, ILoggerFactory logs, CancellationToken ct) =>
        {
            var secret = http.Request.Headers[SessionHeader].ToString();
            // A "session_expired" failure counts as a miss because the secret may belong to
            // another tenant. A secret that no tenant accepts ends with the last tenant's
            // session_expired, which GuestProblem turns into a 401.
            var gathered = await InTenantsAsync(scopes, registry, background, logs,
                tenantSp => tenantSp.GetRequiredService<QrGuestOrderService>().GetStatusAsync(secret, ct),
                r => r.IsFailure && r.Error.Code == "session_expired", ct).ConfigureAwait(false);
            if (gathered.Failed) return Problem(503, ServiceUnavailable);

            var result = gathered.Value;
            if (result.IsFailure) return GuestProblem(http, result.Error);
            var status = result.Value;
            return Results.Ok(new
            {
                tableLabel = status.TableLabel,
                expiresAtUtc = status.ExpiresAtUtc,
                requests = status.Requests,
                tableOrder = status.TableOrder,
                nextStep = "Hesap için garsonunuzu çağırın.",
            });
        });

        group.MapPost("/v1/order/requests", async (GuestOrderBody? body, HttpContext http,
            IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope background,
            ILoggerFactory logs, CancellationToken ct) =>
        {
            var secret = http.Request.Headers[SessionHeader].ToString();
            // A missing body or RequestId becomes Guid.Empty, and missing Lines becomes a null
            // list. Both are passed to SubmitAsync as they are.
            var input = new QrOrderSubmitInput(
                body?.RequestId ?? Guid.Empty,
                body?.Lines?.Select(l => new QrOrderLineInput(l.ProductId, l.OptionIds, l.Quantity, l.Note)).ToList());
            var gathered = await InTenantsAsync(scopes, registry, background, logs,
                tenantSp => tenantSp.GetRequiredService<QrGuestOrderService>().SubmitAsync(secret, input, ct),
                r => r.IsFailure && r.Error.Code == "session_expired", ct).ConfigureAwait(false);
            if (gathered.Failed) return Problem(503, ServiceUnavailable);

            var result = gathered.Value;
            // On success the service value is serialized as is, with no reshaping.
            return result.IsSuccess ? Results.Ok(result.Value) : GuestProblem(http, result.Error);
        });

        // Misafirin masadan personel çağırma isteği
        group.MapPost("/v1/order/calls", async (GuestCallBody? body, HttpContext http, IServiceScopeFactory scopes,
            ITenantRegistry registry, IBackgroundTenantScope background, ILoggerFactory logs, CancellationToken ct) =>
        {
            var secret = http.Request.Headers[SessionHeader].ToString();
            // A null body or Kind is passed to the service as a null kind.
            var kind = body?.Kind;
            var gathered = await InTenantsAsync(scopes, registry, background, logs,
                tenantSp => tenantSp.GetRequiredService<TableCallGuestService>().RequestAsync(secret, kind, ct),
                r => r.IsFailure && r.Error.Code == "session_expired", ct).ConfigureAwait(false);
            if (gathered.Failed) return Problem(503, ServiceUnavailable);

            var result = gathered.Value;
            return result.IsSuccess
                ? Results.Ok(new { outcome = result.Value.Outcome.ToString(), result.Value.Message, result.Value.Kind })
                : GuestProblem(http, result.Error);
        });

        return app;
    }

    /// <summary>
    /// Turns a service error code into an HTTP status and uses the code as the problem type. For
    /// example, "rate_limited" gives 429 with Retry-After of 60 seconds, and an unknown code gives
    /// 422.
    /// </summary>
    private static IResult GuestProblem(HttpContext http, Shared.Errors.Error error)
    {
        var status = error.Code switch
        {
            "session_expired" => 401,
            "rate_limited" => 429,
            "not_published" => 503,
            "conflict" => 409,
            _ => 422,
        };
        if (status == 429)
            http.Response.Headers.RetryAfter = "60";
        return Results.Problem(
            error.Message, statusCode: status, type: error.Code);
    }

    private static IResult Problem(int status, string detail) =>
        Results.Problem(detail, statusCode: status);

    /// <summary>
    /// İşi her kiracıda sırayla dener ve isabet eden ilk sonucu döner. Hiçbir kiracıda isabet
    /// yoksa son ıska sonucu döner; hiçbir kiracıda iş tamamlanamadıysa sonuç başarısızdır.
    /// </summary>
    private static async Task<TenantOutcome<T>> InTenantsAsync<T>(
        IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope background,
        ILoggerFactory logs, Func<IServiceProvider, Task<T>> work, Func<T, bool> isMiss, CancellationToken ct)
    {
        var last = default(T);
        var got = false;
        // Tenants are tried in registry order. The first non-miss result returns at once, so later
        // tenants never run the work. An empty registry leaves got false and yields Failed.
        foreach (var tenant in registry.All)
        {
            try
            {
                // The tenant scope begins before the service scope is created and ends after it is
                // disposed. The work's services therefore live entirely while tenant.Code is
                // active.
                using (background.Begin(tenant.Code))
                {
                    await using var scope = scopes.CreateAsyncScope();
                    var result = await work(scope.ServiceProvider).ConfigureAwait(false);
                    if (!isMiss(result)) return new TenantOutcome<T>(result, Failed: false);
                    last = result;
                    got = true;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A tenant that throws is logged and skipped without counting as a miss.
                // Cancellation is not caught, so it leaves the loop and reaches the caller.
                logs.CreateLogger("Pellenex.Api.Guest").LogWarning(
                    ex, "QR sipariş isteği işlenemedi (tenant {Tenant}).", tenant.Code);
            }
        }
        // Example with three tenants: the first throws, the second misses, the third throws. got
        // is true, so the second tenant's miss is returned with Failed false.
        return got
            ? new TenantOutcome<T>(last, Failed: false) // hiçbir kiracıda isabet yok: işleyici karar verir
            : new TenantOutcome<T>(default, Failed: true); // hiçbir kiracıda iş tamamlanamadı (503)
    }

    /// <summary>Kiracılar üzerindeki denemenin sonucu; Failed, hiçbir denemenin tamamlanamadığını bildirir.</summary>
    private sealed record TenantOutcome<T>(T Value, bool Failed);

    /// <summary>Sayfa betiği gömülü kaynaktan bir kez okunur.</summary>
    private static readonly Lazy<string> Script = new(LoadScript);

    /// <summary>
    /// Single throws if zero or several resource names end in "Guest.order.js". Because this runs
    /// as the Lazy factory, that exception is cached and rethrown on every later script request.
    /// </summary>
    private static string LoadScript()
    {
        var assembly = typeof(GuestOrderEndpoints).Assembly;
        // The suffix match is ordinal, so the resource name's case must match exactly.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("Guest.order.js", StringComparison.Ordinal));
        // The name comes from the assembly's own manifest list, so the stream lookup is expected
        // to succeed.
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
