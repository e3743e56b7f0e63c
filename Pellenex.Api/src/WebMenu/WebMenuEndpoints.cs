using System.Security.Claims;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.WebMenu;

namespace Pellenex.Api.WebMenu;

/// <summary>PUT body of the web-menu settings; null appearance and guest flags keep what is saved.</summary>
public sealed record SaveWebMenuRequest(
    bool Enabled, string? Slug, bool ShowPrices = true, Guid? BranchId = null,
    WebMenuAppearanceInput? Appearance = null, bool? GuestOrders = null, bool? GuestCalls = null);

public static class WebMenuEndpoints
{
    /// <summary>Raltetra web menu (Management): status, save (published by the next cycle) and publish now.</summary>
    public static IEndpointRouteBuilder MapWebMenuEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/web-menu").RequireAuthorization("Management");

        g.MapGet("", async (WebMenuSyncService svc, IConfiguration config, CancellationToken ct) =>
            Results.Ok(await svc.GetStatusAsync(config["WebMenu:BaseUrl"] ?? "", ct)));

        g.MapPut("", async (SaveWebMenuRequest req, ClaimsPrincipal user, WebMenuSyncService svc, CancellationToken ct) =>
            (await svc.SaveAsync(req.Enabled, req.Slug, req.ShowPrices, req.BranchId, SessionClaims.UserId(user), ct,
                req.Appearance, req.GuestOrders, req.GuestCalls)).Match(_ => Results.NoContent()));

        g.MapPost("/publish", async (WebMenuSyncService svc, CancellationToken ct) =>
            Results.Ok(await svc.RunCycleAsync(force: true, ct)));

        return app;
    }
}
