/*
 * Registers anonymous minimal-API endpoints for license status, offline token activation, online
 * key activation, submitting and polling a license request, and starting a trial. Activation and
 * request endpoints first go through the same gate. Once a valid license exists, the caller must
 * be authenticated and pass the "Management" policy; before that, anyone may act. Successful calls
 * return the current license snapshot from ToStatus, and failures return ProblemDetails with a
 * type string the client can branch on. The three online endpoints share the
 * LicenseOnlineRateLimit policy.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Microsoft.AspNetCore.Authorization;

namespace Pellenex.Api.Endpoints;

public static class LicenseEndpoints
{
    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder app)
    {
        // Read-only status needs no session, so a client can learn whether a license is valid
        // before any login.
        app.MapGet("/api/v1/license", (ILicenseService license) =>
                Results.Ok(ToStatus(license)))
            .AllowAnonymous();

        app.MapPost("/api/v1/license/activate", async (
            ActivateLicenseRequest request, HttpContext http, ILicenseService license, IAuthorizationService authz) =>
        {
            // With no valid license the gate returns null and the activation proceeds without a
            // login.
            var denied = await DenyIfLicensedAsync(http, license, authz);
            if (denied is not null) return denied;

            // A blank or whitespace token is rejected here, before the license service is called.
            if (string.IsNullOrWhiteSpace(request.Token))
                return Results.Problem("Token gerekli.", statusCode: 400, title: "Lisans aktive edilemedi", type: "license_invalid");

            // The service's Reason text becomes the problem detail on failure.
            var result = license.Activate(request.Token);
            if (!result.Success)
                return Results.Problem(result.Reason, statusCode: 400, title: "Lisans aktive edilemedi", type: "license_invalid");

            return Results.Ok(ToStatus(license));
        }).AllowAnonymous();

        // Online lisans etkinleştirme — anahtarla sunucudan lisans alıp aktive eder.
        app.MapPost("/api/v1/license/online-activate", async (
            OnlineActivateLicenseRequest request, HttpContext http, ILicenseService license,
            ILicenseOnlineActivator activator, IAuthorizationService authz, CancellationToken ct) =>
        {
            // Geçerli bir lisans varken değiştirme yalnızca kimliği doğrulanmış ve
            // Management yetkili bir oturumla yapılır; aksi hâlde 401/403 döner.
            if (license.IsValid)
            {
                if (http.User.Identity?.IsAuthenticated != true)
                    return Results.Problem("Lisansı değiştirmek için yönetici olarak giriş yapın.", statusCode: 401, title: "Oturum gerekli", type: "license_auth");
                var auth = await authz.AuthorizeAsync(http.User, "Management");
                if (!auth.Succeeded)
                    return Results.Problem("Lisansı yalnızca yönetici değiştirebilir.", statusCode: 403, title: "Yetkisiz", type: "license_auth");
            }

            // A null key is passed on as an empty string, so the activator decides how to reject
            // it. Its Warning is forwarded into the success payload.
            var result = await activator.ActivateAsync(request.Key ?? "", ct);
            if (result.Success)
                return Results.Ok(ToStatus(license, result.Warning));

            // A machine-limit failure maps to 409 and an unreachable server to 503. Any other
            // failure status becomes 422.
            var httpStatus = result.Status switch
            {
                OnlineActivationStatus.MachineLimitReached => StatusCodes.Status409Conflict,
                OnlineActivationStatus.ServerUnreachable => StatusCodes.Status503ServiceUnavailable,
                _ => StatusCodes.Status422UnprocessableEntity
            };
            return Results.Problem(result.Message, statusCode: httpStatus, title: "Lisans etkinleştirilemedi", type: "license_online");
        }).AllowAnonymous().RequireRateLimiting("LicenseOnlineRateLimit");

        // ── POST license/request ───────────────────────────────────
        // İşletme bilgileri ve istenen modüllerle lisans talebi gönderir.
        app.MapPost("/api/v1/license/request", async (
            LicenseRequestRequest? req, HttpContext http, ILicenseService license,
            ILicenseRequestService requests, IAuthorizationService authz, CancellationToken ct) =>
        {
            var deniedKayit = await DenyIfLicensedAsync(http, license, authz);
            if (deniedKayit is not null) return deniedKayit;

            // A missing body, or a title shorter than 2 characters after trimming (for example " a
            // "), gives 422.
            if (req is null || string.IsNullOrWhiteSpace(req.Title) || req.Title.Trim().Length < 2)
                return Results.Problem("İşletme unvanı en az 2 karakter olmalı.", statusCode: 422,
                    title: "Talep gönderilemedi", type: "license_request");

            // Modül whitelist
            var rawModules = req.Modules ?? Array.Empty<string>();
            // At most 8 entries are allowed, and duplicates are not rejected. IsDefined is needed
            // because Enum.TryParse also accepts numeric strings such as "99" that match no
            // member.
            if (rawModules.Length > 8 || rawModules.Any(m =>
                    !Enum.TryParse<LicenseModule>(m, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed)))
                return Results.Problem("Geçersiz modül.", statusCode: 422, title: "Talep gönderilemedi", type: "license_request");

            // Modules are rewritten to their canonical enum names, so "market" is sent as
            // "Market". Enum.Parse cannot throw here because the check above already parsed every
            // entry.
            var result = await requests.SubmitAsync(new LicenseRequestInput(
                req.Title, req.TaxNo, req.TaxOffice, req.Phone, req.Email, req.City, req.Address, req.Note,
                rawModules.Select(m => Enum.Parse<LicenseModule>(m, ignoreCase: true).ToString()).ToArray()), ct);

            return RequestResponse(result, license);
        }).AllowAnonymous().RequireRateLimiting("LicenseOnlineRateLimit");

        // ── GET license/request-status ─────────────────────────────
        app.MapGet("/api/v1/license/request-status", async (
            HttpContext http, ILicenseService license, ILicenseRequestService requests,
            IAuthorizationService authz, CancellationToken ct, bool confirmReplace = false) =>
        {
            var denied = await DenyIfLicensedAsync(http, license, authz);
            if (denied is not null) return denied;

            // confirmReplace comes from the query string, defaults to false, and is handed
            // straight to the service.
            var result = await requests.GetStatusAsync(ct, confirmReplace);
            // keepKnownState lets a failed status check still answer 200 when the service reports
            // a state other than None.
            return RequestResponse(result, license, keepKnownState: true);
        }).AllowAnonymous().RequireRateLimiting("LicenseOnlineRateLimit");

        // ── POST license/trial ─────────────────────────────────────
        // Deneme yalnız Bakkal/Restoran/Hırdavat için; Market/Genel/Waiter ödemeli.
        app.MapPost("/api/v1/license/trial", (StartTrialRequest req, ILicenseService license) =>
        {
            // True means the module is refused: it did not parse, it is undefined, or it is
            // Market, General or Waiter.
            var denemeModul = !Enum.TryParse<LicenseModule>(req.Module, ignoreCase: true, out var modul)
                              || !Enum.IsDefined(modul)
                              || modul is LicenseModule.Market or LicenseModule.General or LicenseModule.Waiter;
            if (denemeModul)
                return Results.Problem("Geçersiz modül (Bakkal, Restoran ya da Hırdavat).", statusCode: 400,
                    title: "Deneme başlatılamadı", type: "license_trial");

            // Even an allowed module can still be refused by the service, and its Reason is
            // returned as a 400.
            var result = license.StartTrial(modul);
            if (!result.Success)
                return Results.Problem(result.Reason, statusCode: 400,
                    title: "Deneme başlatılamadı", type: "license_trial");

            return Results.Ok(ToStatus(license));
        }).AllowAnonymous();

        // The same builder is returned so registrations can be chained.
        return app;
    }

    // Geçerli lisans varken: oturumsuz erişim 401, eksik yetki 403.
    private static async System.Threading.Tasks.Task<IResult?> DenyIfLicensedAsync(HttpContext http, ILicenseService license, IAuthorizationService authz)
    {
        // No valid license means no restriction, so first-time activation works without an
        // account.
        if (!license.IsValid) return null;
        if (http.User.Identity?.IsAuthenticated != true)
            return Results.Problem("Lisans işlemi için yönetici olarak giriş yapın.", statusCode: 401, title: "Oturum gerekli", type: "license_auth");
        // Authentication alone is not enough; the user must also satisfy the "Management" policy.
        var auth = await authz.AuthorizeAsync(http.User, "Management");
        if (!auth.Succeeded)
            return Results.Problem("Lisans işlemini yalnızca yönetici yapabilir.", statusCode: 403, title: "Yetkisiz", type: "license_auth");
        return null;
    }

    // Talep ve talep durumu uçlarının ortak yanıt eşleyicisi: başarısız sonuç → 422
    // (hata ise 503); aksi hâlde 200 + LicenseRequestStatusResponse.
    private static IResult RequestResponse(LicenseRequestResult r, ILicenseService license, bool keepKnownState = false)
    {
        // For example, a failed outcome with keepKnownState false always becomes a problem
        // response. With keepKnownState true and State Pending, it falls through to 200 instead.
        // Only ServerUnreachable gives 503.
        if (r.Outcome != LicenseRequestOutcome.Success && (!keepKnownState || r.State == LicenseRequestState.None))
            return Results.Problem(r.Message, statusCode: r.Outcome == LicenseRequestOutcome.ServerUnreachable ? 503 : 422,
                title: "Lisans talebi işlenemedi", type: "license_request");

        // The state name is lowercased for the client, so Activated is sent as "activated".
        var stateDto = r.State.ToString().ToLowerInvariant();
        // The full license snapshot is attached only when the request reached Activated. Otherwise
        // that field is null.
        return Results.Ok(new LicenseRequestStatusResponse(
            stateDto, r.Code, r.Message, r.Warning,
            r.State == LicenseRequestState.Activated ? ToStatus(license) : null,
            r.LostModules?.ToArray(), r.AutoRetry));
    }

    /// <summary>
    /// Reads the live service properties each time it is called, so it reflects any activation that
    /// has just happened.
    /// </summary>
    private static LicenseStatusResponse ToStatus(ILicenseService license, string? warning = null)
        => new(license.IsValid, license.InvalidReason,
            license.MachineCode, license.Customer,
            license.MajorVersion,
            license.Modules.Select(m => m.ToString()).ToArray(),
            license.AppVersion,
            license.AppMajorVersion,
            license.IsTrial, license.TrialEndsUtc, TrialDaysLeft(license), license.CanStartTrial, license.TrialDurationDays,
            warning);

    /// <summary>Deneme lisansının kaç gün kaldığı (UI geri sayım için); ücretli ya da deneme yoksa null.</summary>
    private static int? TrialDaysLeft(ILicenseService license)
    {
        // Returns null for a paid license or a trial with no end date.
        if (license is null || !license.IsTrial || license.TrialEndsUtc is not { } end) return null;
        // Partial days round up and an expired trial is clamped to 0. For example, 1.2 days left
        // shows 2, and an end two hours ago shows 0.
        return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
    }
}
