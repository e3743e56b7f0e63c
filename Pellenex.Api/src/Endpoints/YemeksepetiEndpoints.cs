using Pellenex.Api.Bootstrap;
using Pellenex.Integrations.Yemeksepeti.Orders;
using Pellenex.Integrations.Yemeksepeti.Settings;

namespace Pellenex.Api.Endpoints;

/// <summary>Yemeksepeti ayar, bağlantı testi, eşleme ve sipariş kutusu uçları — Trendyol'unkilerle aynı
/// biçimde, paylaşılan <c>MapPlatformAdminGroup</c> rota grubuna bağlanır.</summary>
public static class YemeksepetiEndpoints
{
    public static IEndpointRouteBuilder MapYemeksepetiEndpoints(this IEndpointRouteBuilder app)
    {
        var grp = PlatformEndpoints.MapPlatformAdminGroup(app, "yemeksepeti");

        grp.MapGet("/settings", async (YemeksepetiSettingsService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetAsync(ct), d => Results.Ok(d)));

        grp.MapPut("/settings", async (YemeksepetiSettingsDto req, YemeksepetiSettingsService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.SaveAsync(req, ct), d => Results.Ok(d)));

        grp.MapPost("/test", async (YemeksepetiConnectionTester tester, CancellationToken ct) =>
            ResultProblemMapper.Match(await tester.TestAsync(ct), r => Results.Ok(r)));

        PlatformEndpoints.MapPlatformMappings<YemeksepetiOrderService>(grp);
        PlatformEndpoints.MapPlatformOrderBox<YemeksepetiOrderService>(app, "yemeksepeti");

        return app;
    }
}
