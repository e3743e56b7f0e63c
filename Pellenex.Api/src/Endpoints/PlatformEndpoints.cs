/*
 * Registers minimal-API routes for a food-platform integration under
 * /api/v1/integrations/{platformPath}. The routes are generic over a PlatformOrderService subtype,
 * so each platform reuses the same handlers. Every handler resolves that service from the
 * request's container through Svc and turns its result into an HTTP response with Match.
 * MapPlatformAdminGroup builds a management-only group that MapPlatformMappings can fill with
 * mapping and availability routes. MapPlatformOrderBox builds its own group of order-box routes,
 * each gated by a capability. Both groups require the FoodPack license module.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Integrations.Platform.Orders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Api.Endpoints;

public static class PlatformEndpoints
{
    /// <summary>Yönetim altındaki platform grubu (eşleme, stok) için ortak grup fabrikası
    /// — `LicenseModule.FoodPack` geçidi. Grup-düzeyi geçit her alt endpoint'e miras gider.
    /// </summary>
    public static RouteGroupBuilder MapPlatformAdminGroup(this IEndpointRouteBuilder app, string platformPath)
        => app.MapGroup("/api/v1/integrations/" + platformPath)
              .RequireAuthorization("Management")
              .RequireModule(Pellenex.Application.Abstractions.LicenseModule.FoodPack);

    /// <summary>
    /// Resolved per request from RequestServices rather than bound as a handler parameter, so the
    /// generic TSvc is looked up at call time; GetRequiredService throws if TSvc is not registered.
    /// </summary>
    private static TSvc Svc<TSvc>(HttpContext http) => http.RequestServices.GetRequiredService<TSvc>();

    /// <summary>
    /// Adds routes to the given group and sets no authorization itself, so the routes carry only
    /// what the group already requires; passing the group from MapPlatformAdminGroup gives them the
    /// Management policy and FoodPack gate.
    /// </summary>
    public static void MapPlatformMappings<TSvc>(this RouteGroupBuilder admin) where TSvc : PlatformOrderService
    {
        admin.MapGet("/mappings", async (HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).ListMappingsAsync(ct);
            return r.Match(list => Results.Ok(list));
        });
        admin.MapGet("/mappings/unmapped", async (HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).ListUnmappedAsync(ct);
            return r.Match(list => Results.Ok(list));
        });
        admin.MapPost("/mappings", async (UpsertPlatformMappingRequest req, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).UpsertMappingAsync(req.RemoteCode, req.ProductId, ct);
            return r.Match(dto => Results.Ok(dto));
        });
        // The guid route constraint keeps non-GUID ids from matching this route; on success the
        // service's value is dropped and 204 No Content is returned.
        admin.MapDelete("/mappings/{id:guid}", async (Guid id, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).DeleteMappingAsync(id, ct);
            return r.Match(_ => Results.NoContent());
        });

        // Stok-var/yok — toplu ve ürün-bazlı sorgu + ayarla.
        admin.MapGet("/products/availability", async (HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).ListAvailabilityAsync(ct);
            return r.Match(list => Results.Ok(list));
        });
        admin.MapGet("/products/{productId:guid}/availability", async (Guid productId, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).GetProductAvailabilityAsync(productId, ct);
            return r.Match(list => Results.Ok(list));
        });
        admin.MapPost("/products/{productId:guid}/availability", async (Guid productId, SetProductAvailabilityRequest req, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).SetProductAvailabilityAsync(productId, req.Available, ct);
            return r.Match(list => Results.Ok(list));
        });
    }

    /// <summary>
    /// Unlike the admin group, this group asks only for an authenticated user; each route then adds
    /// its own capability, table.read for reading and sale.append for accept and reject.
    /// </summary>
    public static void MapPlatformOrderBox<TSvc>(this IEndpointRouteBuilder app, string platformPath)
        where TSvc : PlatformOrderService
    {
        // Sipariş-kutusu uçları da lisansa bağlı — aynı `RequireModule(FoodPack)` geçidi.
        var box = app.MapGroup("/api/v1/integrations/" + platformPath)
                     .RequireAuthorization()
                     .RequireModule(Pellenex.Application.Abstractions.LicenseModule.FoodPack);

        box.MapGet("/orders", async (string? filter, int? limit, HttpContext http, CancellationToken ct) =>
        {
            // limit falls back to 50 when the query string omits it; filter may be null and is
            // passed on unchanged.
            var r = await Svc<TSvc>(http).ListAsync(filter, limit ?? 50, ct);
            return r.Match(list => Results.Ok(list));
        }).RequireCapability("table.read");
        box.MapPost("/orders/{id:guid}/accept", async (Guid id, AcceptPlatformOrderRequest? req, HttpContext http, CancellationToken ct) =>
        {
            // The body is optional, so accepting without one passes a null Effective value to the
            // service.
            var r = await Svc<TSvc>(http).AcceptAsync(id, req?.Effective, ct);
            return r.Match(h => Results.Ok(h));
        }).RequireCapability("sale.append");
        box.MapPost("/orders/{id:guid}/reject", async (Guid id, RejectPlatformOrderRequest req, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).RejectAsync(id, req.Reason, req.Message, ct);
            return r.Match(_ => Results.NoContent());
        }).RequireCapability("sale.append");
        // Platformun red gerekçe listesi.
        box.MapGet("/reject-reasons", async (string? orderType, bool? test, HttpContext http, CancellationToken ct) =>
        {
            var r = await Svc<TSvc>(http).GetRejectReasonsAsync(orderType, test ?? false, ct);
            return r.Match(list => Results.Ok(list));
        }).RequireCapability("table.read");
    }
}
