/*
 * Registers the kiosk HTTP routes in one group that requires an authenticated caller and the Kiosk
 * license module. Each handler maps its request record to a service input type, calls
 * KioskService, and returns 200 with the value or, on a failed result, the response built by
 * ResultProblemMapper. Menu and settings reads and order placement need the "kiosk.order"
 * capability, and order placement also carries the OrderRateLimitPolicy limiter. Settings writes
 * use the "Management" authorization policy instead.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Kiosk;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Müşteri self-servis kioski (<c>/api/v1/kiosk</c>) — Kiosk modülü gerektirir. Ayar/menü okuma ve sipariş
/// <c>kiosk.order</c> yetkisiyle (sipariş rate-limited); ayar düzenleme (PUT) Management politikasına açık.
/// </summary>
public static class KioskEndpoints
{
    /// <summary>Kiosk sipariş rate-limit politikasının adı.</summary>
    public const string OrderRateLimitPolicy = "KioskOrderRateLimit";

    /// <summary>Dakikada izinli sipariş kotası.</summary>
    public const int OrdersPerMinute = 10;

    /// <summary>Rate-limit aşıldığında gösterilen mesaj.</summary>
    public const string RateLimitedMessage = "Çok sık sipariş denendi. Lütfen kasaya başvurun.";

    public static IEndpointRouteBuilder MapKioskEndpoints(this IEndpointRouteBuilder app)
    {
        // The group's requirements apply to every route mapped below, in addition to each route's
        // own requirement.
        var group = app.MapGroup("/api/v1/kiosk")
            .RequireAuthorization()
            .RequireModule(LicenseModule.Kiosk);

        group.MapGet("/settings", async (KioskService svc, CancellationToken ct) =>
        {
            // This read has no failure branch: whatever the service returns is sent back as 200.
            var settings = await svc.GetSettingsAsync(ct);
            return Results.Ok(settings);
        }).RequireCapability("kiosk.order");

        group.MapGet("/menu", async (KioskService svc, CancellationToken ct) =>
        {
            var result = await svc.GetMenuAsync(ct);
            // A failed result never reaches the client as 200; the mapper chooses the problem
            // status from the error.
            return result.IsFailure
                ? ResultProblemMapper.ToProblem(result.Error)
                : Results.Ok(result.Value);
        }).RequireCapability("kiosk.order");

        group.MapPost("/orders", async (KioskOrderRequest req, KioskService svc, CancellationToken ct) =>
        {
            // A missing body is rejected here with a 400 validation problem, so the service is
            // never called with a null request.
            if (req is null)
                return Results.Problem(
                    title: "Validation failed",
                    detail: "İstek gövdesi gerekli.",
                    statusCode: StatusCodes.Status400BadRequest,
                    type: "validation");

            // A null Lines list stays null and goes to the service unchanged; the option lists are
            // passed through as given.
            var lines = req.Lines?.Select(l => new KioskOrderLineInput(l.ProductId, l.Quantity, l.OptionIds, l.ComboOptionIds)).ToList();
            var result = await svc.PlaceOrderAsync(req.RequestId, lines, ct);
            return result.IsFailure
                ? ResultProblemMapper.ToProblem(result.Error)
                : Results.Ok(result.Value);
        })
        .RequireCapability("kiosk.order")
        .RequireRateLimiting(OrderRateLimitPolicy);

        // The edit route uses the "Management" policy rather than the kiosk capability and has no
        // rate limit.
        group.MapPut("/settings", async (KioskSettingsRequest req, KioskService svc, CancellationToken ct) =>
        {
            // A null body is not rejected here: SaveSettingsAsync receives null and its result
            // decides the response.
            var input = req is null
                ? null
                : new KioskSettingsInput(req.Enabled, req.WelcomeText, req.IdleSeconds, req.Languages, req.CategoryIds);
            var result = await svc.SaveSettingsAsync(input, ct);
            return result.IsFailure
                ? ResultProblemMapper.ToProblem(result.Error)
                : Results.Ok(result.Value);
        }).RequireAuthorization("Management");

        // The outer builder is returned, not the group, so further mapping calls chain onto the
        // app.
        return app;
    }
}

/// <summary>Tek sipariş satırı.</summary>
public sealed record KioskOrderLineRequest(
    Guid ProductId,
    int Quantity,
    List<Guid>? OptionIds,
    List<Guid>? ComboOptionIds);

/// <summary>Sipariş gövdesi.</summary>
public sealed record KioskOrderRequest(
    Guid RequestId,
    List<KioskOrderLineRequest>? Lines);

/// <summary>Kiosk ayar gövdesi.</summary>
public sealed record KioskSettingsRequest(
    bool? Enabled,
    string? WelcomeText,
    int? IdleSeconds,
    List<string>? Languages,
    List<string>? CategoryIds);
