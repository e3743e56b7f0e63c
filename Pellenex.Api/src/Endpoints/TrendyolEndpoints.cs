/*
 * Wires the Trendyol settings read and save, connection test and mapping routes onto the shared
 * platform admin group created for "trendyol". Each handler forwards to its service or tester and
 * returns the unwrapped payload as 200 through ResultProblemMapper.Match. The order box route is
 * registered separately on the root builder.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Trendyol.Settings;

namespace Pellenex.Api.Endpoints;

/// <summary>Trendyol ayar, bağlantı testi ve eşleme uçları — <see cref="PlatformEndpoints"/> üzerinden, paylaşılan
/// <c>MapPlatformAdminGroup</c> rota grubuna bağlanır.</summary>
public static class TrendyolEndpoints
{
    public static IEndpointRouteBuilder MapTrendyolEndpoints(this IEndpointRouteBuilder app)
    {
        var grp = PlatformEndpoints.MapPlatformAdminGroup(app, "trendyol");

        grp.MapGet("/settings", async (TrendyolSettingsService svc, CancellationToken ct) =>
        {
            var result = await svc.GetAsync(ct);
            return ResultProblemMapper.Match(result, d => Results.Ok(d));
        });

        grp.MapPut("/settings", async (SaveTrendyolSettingsRequest req, TrendyolSettingsService svc, CancellationToken ct) =>
        {
            var result = await svc.SaveAsync(req, ct);
            return ResultProblemMapper.Match(result, d => Results.Ok(d));
        });

        grp.MapPost("/test", async (TrendyolConnectionTester tester, CancellationToken ct) =>
        {
            var result = await tester.TestAsync(ct);
            return ResultProblemMapper.Match(result, r => Results.Ok(r));
        });

        // The mapping routes are generic over TrendyolOrderService and are attached to the same
        // admin group as the settings routes.
        PlatformEndpoints.MapPlatformMappings<TrendyolOrderService>(grp);
        // This call is handed the root builder and the platform name instead of grp, so the order
        // box route does not inherit this admin group's prefix or conventions.
        PlatformEndpoints.MapPlatformOrderBox<TrendyolOrderService>(app, "trendyol");

        return app;
    }
}
