/*
 * Registers the restaurant setup routes under /api/v1/setup, all behind authorization, the Core
 * license module and the "menu.publish" capability. The readiness check returns its service result
 * as a plain 200, while template application forwards the template name and dry-run flag and maps
 * the result through ResultProblemMapper.Match.
 */
using System.ComponentModel.DataAnnotations;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Setup;
using Pellenex.Shared.Results;

namespace Pellenex.Api.Endpoints;

// Restoran kurulum endpoint'leri.
public static class SetupEndpoints
{
    public static IEndpointRouteBuilder MapSetupEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/setup").RequireAuthorization().RequireModule(LicenseModule.Core);

        g.MapGet("/restaurant-readiness", async (RestaurantReadinessService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(ct).ConfigureAwait(false);
            // The readiness result is returned as-is, with no success/failure mapping.
            return Results.Ok(r);
        }).RequireCapability("menu.publish");

        g.MapPost("/apply-template", async (ApplyTemplateRequest req,
            ApplyRestaurantTemplateService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(req.Template, req.DryRun, ct).ConfigureAwait(false);
            return ResultProblemMapper.Match(r, x => Results.Ok(x));
        }).RequireCapability("menu.publish")
          // DryRun önizleme HER YERDE izinli; apply (DryRun=false) master-only -> LockedOnBranchWhen.
          .LockedOnBranchWhen(ctx => ctx.Arg<ApplyTemplateRequest>() is { DryRun: false },
              new[] { "modifier_groups", "modifier_options" });

        return app;
    }
}

/// <summary>
/// DryRun defaults to true, so a body that omits it only previews; only an explicit false triggers
/// the branch lock above.
/// </summary>
public sealed record ApplyTemplateRequest(string Template, bool DryRun = true);
