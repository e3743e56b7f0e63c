/*
 * Maps the authenticated /api/v1/qr-menu group that staff use to run the guest tablet menu: its
 * status, switching it on or off, previewing its look, its logo, and guest tokens. The toggle
 * stores the choice through the settings store, sets the firewall rule for the guest port and asks
 * the restarter to schedule a restart, all under the shared QrMenuToggleLock semaphore so that
 * concurrent toggles run one at a time. Guest URLs in the status and token responses come from
 * GuestMenuHosting, using the staff request and the bound GuestMenuOptions. Service results become
 * HTTP responses through ResultProblemMapper or the error's ToProblem.
 */
using System.Security.Claims;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Setup;
using Pellenex.Application.Services.WebMenu;
using Pellenex.Api.Operations;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Guest;

public static class QrMenuEndpoints
{
    /// <summary>
    /// Every route needs an authenticated caller and the QrMenu module, and each endpoint adds its
    /// own role or "Management" policy on top.
    /// </summary>
    public static IEndpointRouteBuilder MapQrMenuEndpoints(this IEndpointRouteBuilder app)
    {
        // Dine-in addon — whole group behind authentication and the QrMenu license module.
        RouteGroupBuilder group = app.MapGroup("/api/v1/qr-menu")
            .RequireAuthorization()
            .RequireModule(LicenseModule.QrMenu);

        // The price list comes back as an HTML document, and the Cashier role may read it as well
        // as Manager and Admin.
        group.MapGet("/printed-price-list", async (GetMenuPriceListService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.ExecuteAsync("latest", ct).ConfigureAwait(false),
                html => Results.Content(html, "text/html; charset=utf-8", System.Text.Encoding.UTF8)))
            .RequireAuthorization(p => p.RequireRole("Manager", "Admin", "Cashier"));

        // ---- Guest-menu toggle (Management) ----
        group.MapGet("/status", (HttpRequest request, IOptions<GuestMenuOptions> options) =>
        {
            GuestMenuOptions o = options.Value;
            // IOptions values are computed once per app lifetime, so after a toggle these fields
            // show the running configuration until the service restarts; guestBaseUrl is null
            // while the menu is off.
            return Results.Ok(new
            {
                enabled = o.Enabled,
                port = o.Port,
                guestBaseUrl = o.Enabled ? GuestMenuHosting.GuestBaseUrl(request, o) : null,
                permitPerMinute = o.PermitPerMinute
            });
        }).RequireAuthorization("Management");

        group.MapPost("/enabled", async (
            SetQrMenuEnabledRequest req,
            HttpContext http,
            IConfiguration configuration,
            IOptions<GuestMenuOptions> options,
            IGuestMenuSettingsStore store,
            IGuestMenuFirewall firewall,
            IServiceRestarter restarter,
            QrMenuToggleLock toggleLock,
            ILoggerFactory logs,
            CancellationToken ct) =>
        {
            ILogger log = logs.CreateLogger("Pellenex.Api.Guest");
            // A missing or empty body binds to null and is answered with 400 before any lock is
            // taken.
            if (req is null)
            {
                return Results.Problem("İstek gövdesi gerekli: {\"enabled\": true|false}.",
                    statusCode: StatusCodes.Status400BadRequest, title: "Bad request");
            }
            // When a tenant control connection string is configured, the toggle is refused with
            // 409 and nothing is written.
            if (!string.IsNullOrWhiteSpace(configuration["TenantControl:ConnectionString"]))
            {
                return Results.Problem("Bulut (SaaS) kurulumunda misafir menüsü buradan açılıp kapatılamaz.",
                    statusCode: StatusCodes.Status409Conflict, title: "Conflict");
            }
            GuestMenuOptions o = options.Value;
            // Only enabling is blocked on a port collision, so turning the menu off is still
            // allowed.
            if (req.Enabled && GuestMenuHosting.StaffPorts(configuration).Contains(o.Port))
            {
                return Results.Problem(
                    $"Misafir portu ({o.Port}) personel portuyla çakışıyor; menü açılamaz. GuestMenu:ListenUrl ayarını değiştirin.",
                    statusCode: StatusCodes.Status409Conflict, title: "Conflict");
            }

            // The caller's identity is used only in log lines and falls back from the name to the
            // NameIdentifier claim, then "sub", then a fixed placeholder.
            string who = http.User.Identity?.Name
                ?? http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value
                ?? http.User.FindFirst("sub")?.Value
                ?? "bilinmeyen";

            // Serialize read → write → firewall → restart-schedule; a toggle to the current state short-circuits.
            await toggleLock.Semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A stored value wins over the bound option, and null means nothing has been
                // stored yet. For example, stored null, running false and a request for true gives
                // current false, so the toggle goes ahead.
                bool current = store.ReadEnabled() ?? o.Enabled;
                if (current == req.Enabled)
                {
                    // Even when nothing changes, the firewall rule is reapplied. restartRequired
                    // is true when the requested state differs from the running one: stored true,
                    // running false and request true gives true.
                    bool fwOk = await firewall.SetAsync(req.Enabled, o.Port, ct).ConfigureAwait(false);
                    return Results.Ok(new { enabled = req.Enabled, restartScheduled = false, restartRequired = req.Enabled != o.Enabled, firewallUpdated = fwOk });
                }

                // If the write fails, the call returns 500 before the firewall or restart are
                // touched, so the stored state and the firewall stay as they were.
                try { store.WriteEnabled(req.Enabled); }
                catch (Exception ex)
                {
                    log.LogError(ex, "Misafir menüsü ayar dosyası yazılamadı (işlemi yapan: {User}).", who);
                    return Results.Problem("Ayar dosyası yazılamadı; misafir menüsü durumu değişmedi.",
                        statusCode: StatusCodes.Status500InternalServerError, title: "Internal error");
                }

                // A firewall failure does not undo the stored change; it is only reported through
                // firewallUpdated and the log.
                bool firewallUpdated = await firewall.SetAsync(req.Enabled, o.Port, ct).ConfigureAwait(false);
                // restartRequired is the inverse of this result, telling the client a manual
                // restart is needed.
                bool scheduled = restarter.TryScheduleRestart();
                log.LogWarning(
                    "Misafir menüsü {State} (işlemi yapan: {User}); güvenlik duvarı {Firewall}; servis yeniden başlatma {Restart}.",
                    req.Enabled ? "açıldı" : "kapatıldı", who,
                    firewallUpdated ? "güncellendi" : "GÜNCELLENEMEDİ",
                    scheduled ? "planlandı" : "gerekli (elle)");
                return Results.Ok(new
                {
                    enabled = req.Enabled,
                    restartScheduled = scheduled,
                    restartRequired = !scheduled,
                    firewallUpdated
                });
            }
            finally
            {
                // Released in finally so that every early return or exception inside the try frees
                // the lock for the next toggle.
                toggleLock.Semaphore.Release();
            }
        }).RequireAuthorization("Management");

        // ---- Guest menu look: preview and logo (Management) ----
        group.MapPost("/preview", async (WebMenuAppearanceInput? draft, GuestMenuLookService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.PreviewAsync(draft, ct).ConfigureAwait(false),
                html => Results.Content(html, "text/html; charset=utf-8", System.Text.Encoding.UTF8)))
            .RequireAuthorization("Management");

        // Uploads above 1 MiB (1,048,576 bytes) are cut off by the shared limited reader before
        // the service sees them.
        group.MapPut("/logo", async (HttpRequest request, GuestMenuLookService svc, CancellationToken ct) =>
        {
            // Same 1 MiB capped read as the menu designer's uploads.
            var bytes = await Pellenex.Api.Endpoints.MenuDesignEndpoints.ReadLimitedAsync(request, 1024 * 1024, ct).ConfigureAwait(false);
            var r = await svc.SetLogoAsync(bytes, request.ContentType, ct).ConfigureAwait(false);
            if (r.IsSuccess) return Results.NoContent();
            // Only the too-large logo error is turned into 413, with its code as the problem type;
            // every other error goes through ToProblem.
            return r.Error.Code == QrMenuLogoCheck.TooLargeCode
                ? Results.Problem(r.Error.Message, statusCode: StatusCodes.Status413PayloadTooLarge, title: "Payload too large", type: r.Error.Code)
                : r.Error.ToProblem();
        }).RequireAuthorization("Management");

        group.MapGet("/logo", async (GuestMenuLookService svc, CancellationToken ct) =>
        {
            var r = await svc.GetLogoAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.File(r.Value.Data, r.Value.ContentType);
        }).RequireAuthorization("Management");

        group.MapDelete("/logo", async (GuestMenuLookService svc, CancellationToken ct) =>
        {
            var r = await svc.ClearLogoAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.NoContent();
        }).RequireAuthorization("Management");

        // ---- Token management (guest tablets) ----
        group.MapGet("/tokens", async (ListQrMenuTokensService svc, CancellationToken ct) =>
        {
            IReadOnlyList<QrMenuTokenRow> result = await svc.ExecuteAsync(ct).ConfigureAwait(false);
            return Results.Ok(result);
        }).RequireAuthorization("Management");

        group.MapPost("/tokens", async (CreateQrMenuTokenRequest req, CreateQrMenuTokenService svc,
            HttpRequest request, IOptions<GuestMenuOptions> options, CancellationToken ct) =>
        {
            // A null body passes null label and table to the service, which decides whether to
            // accept them.
            var result = await svc.ExecuteAsync(req?.Label, req?.TableId, ct).ConfigureAwait(false);
            // The plain token is returned together with a guest URL in which BuildGuestUrl escapes
            // it as the t query value.
            return ResultProblemMapper.Match(result, x => Results.Ok(new
            {
                x.Id, x.Label, x.TableId, x.CreatedAtUtc,
                x.Token,
                guestUrl = GuestMenuHosting.BuildGuestUrl(request, options.Value, x.Token)
            }));
        }).RequireAuthorization("Management");

        // The guid route constraint means a non-GUID id does not match this route at all.
        group.MapDelete("/tokens/{id:guid}", async (Guid id, RevokeQrMenuTokenService svc, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(id, ct).ConfigureAwait(false);
            return result.IsSuccess ? Results.NoContent() : ResultProblemMapper.ToProblem(result.Error);
        }).RequireAuthorization("Management");

        return app;
    }
}
/// <summary>
/// Body for the toggle endpoint; a body without the enabled field binds to false.
/// </summary>
public sealed record SetQrMenuEnabledRequest(bool Enabled);
public sealed record CreateQrMenuTokenRequest(string Label, Guid? TableId);
