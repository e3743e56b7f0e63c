/*
 * Registers the HTTP endpoints for price lists and their per-product prices under one route group
 * that requires authorization and a valid license. Reads run their repository query inside
 * ReadScope.ReadAsync with the unit of work. Writes call one service per operation and turn its
 * result into a response through Match, which is given only the success mapping. Every write route
 * and the prices read route also require the Management policy, and every write route is tagged
 * with LockedOnBranch keys.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;

using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;

using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.Endpoints;

public static class PriceListEndpoints
{
    public static IEndpointRouteBuilder MapPriceListEndpoints(
        this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/catalog/price-lists")
            .RequireAuthorization()
            .RequireValidLicense();

        // Listing price lists needs only the group's authorization, not the Management policy.
        g.MapGet("", async (IUnitOfWork uow, IPriceListRepository repo, CancellationToken ct) =>
                await ReadScope.ReadAsync(uow, async c =>
                {
                    var items = await repo.ListAsync(c);
                    return items.Select(ToDto).ToList();
                }, ct));

        g.MapPost("", async (CreatePriceListRequest req, CreatePriceListService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(
                req.Name, req.Currency, req.IsDefault, req.IsActive, ct);

            return r.Match(x => Results.Ok(ToDto(x)));
        })
        .RequireAuthorization("Management")
        .LockedOnBranch("price_lists");

        // The guid constraint means a request whose id is not a GUID does not match this route.
        g.MapPut("/{id:guid}", async (Guid id, UpdatePriceListRequest req, UpdatePriceListService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(
                id, req.Name, req.Currency, req.IsDefault, req.IsActive, ct);

            return r.Match(x => Results.Ok(ToDto(x)));
        })
        .RequireAuthorization("Management")
        .LockedOnBranch("price_lists");

        // Delete is the only route tagged with two keys, price_lists and prices.
        g.MapDelete("/{id:guid}", async (Guid id, DeletePriceListService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(id, ct);
            return r.Match(_ => Results.NoContent());
        })
        .RequireAuthorization("Management")
        .LockedOnBranch("price_lists", "prices");

        g.MapGet("/{id:guid}/prices", async (
            Guid id,
            IUnitOfWork uow,
            IPriceRepository repo,
            CancellationToken ct) =>
            await ReadScope.ReadAsync(uow, async c =>
            {
                var items = await repo.ListActiveByPriceListAsync(id, c);
                return items.Select(x => new PriceListPriceDto(
                    x.ProductId, x.ProductName, x.Amount)).ToList();
            }, ct))
        .RequireAuthorization("Management");

        g.MapPut("/{id:guid}/prices/{productId:guid}", async (
            Guid id,
            Guid productId,
            SetPriceRequest req,
            SetPriceService svc,
            CancellationToken ct) =>
        {
            // The product id is passed before the price-list id, which is the reverse of their
            // order in the route.
            var r = await svc.ExecuteAsync(productId, id, req.Amount, ct);
            return r.Match(_ => Results.NoContent());
        })
        .RequireAuthorization("Management")
        .LockedOnBranch("prices");

        // This returns the original builder rather than the group, so further mappings chained on
        // it start at the root.
        return app;
    }

    private static PriceListDto ToDto(PriceList x)
        => new(x.Id, x.Name, x.Currency, x.IsDefault, x.IsActive);
}
