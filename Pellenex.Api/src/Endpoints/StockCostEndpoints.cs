/*
 * Exposes waste and production recording and listing under /api/v1/stock, with every route gated
 * by authorization, a valid license and the "stock.adjust" capability. POST routes copy the
 * request body into a service input record and map the outcome through ResultProblemMapper.Match.
 * GET routes take from/to query strings and an optional tz, validate both dates through
 * TryParseRange, and return its 400 problem before the service is called.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Inventory;
using Pellenex.Shared.Results;

namespace Pellenex.Api.Endpoints;

// Fire + üretim/hazırlama API: capability "stock.adjust".
public static class StockCostEndpoints
{
    public static IEndpointRouteBuilder MapStockCostEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/stock")
            .RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("stock.adjust");

        g.MapPost("/waste", async (StockWasteRequest req,
            StockWasteService svc, CancellationToken ct) =>
        {
            // A missing AsRecipe is passed to the service as false.
            var r = await svc.RecordAsync(new StockWasteInput(
                req.RequestId, req.ProductId, req.Quantity, req.ReasonCode, req.Note,
                req.AsRecipe ?? false), ct);
            return ResultProblemMapper.Match(r, view => Results.Ok(view));
        });

        g.MapGet("/waste", async (string from, string to, string? tz,
            StockWasteService svc, CancellationToken ct) =>
        {
            // A non-null result is the 400 problem and is returned at once; otherwise f and t both
            // hold parsed dates.
            if (TryParseRange(from, to, out var f, out var t) is { } bad) return bad;
            var r = await svc.ListAsync(f, t, tz, ct);
            return ResultProblemMapper.Match(r, rows => Results.Ok(rows));
        });

        // Üretim / hazırlama
        g.MapPost("/production", async (ProductionRequest req,
            ProductionService svc, CancellationToken ct) =>
        {
            var r = await svc.RecordAsync(new ProductionInput(req.RequestId, req.ProductId, req.Quantity), ct);
            return ResultProblemMapper.Match(r, view => Results.Ok(view));
        });

        g.MapGet("/production", async (string from, string to, string? tz,
            ProductionService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from, to, out var f, out var t) is { } bad) return bad;
            var r = await svc.ListAsync(f, t, tz, ct);
            return ResultProblemMapper.Match(r, rows => Results.Ok(rows));
        });

        return app;
    }

    /// <summary>
    /// Returns null when both strings parse as DateOnly, else a 400 validation problem that quotes
    /// the raw input, e.g. from = "abc" gives "Geçersiz tarih aralığı: abc..".
    /// </summary>
    private static IResult? TryParseRange(string from, string to, out DateOnly f, out DateOnly t)
    {
        // Needed because || short-circuits: if from fails to parse, TryParse for to never runs, so
        // t would otherwise be unassigned on return.
        t = default;
        return !DateOnly.TryParse(from, out f) || !DateOnly.TryParse(to, out t)
            ? Results.Problem($"Geçersiz tarih aralığı: {from}..{to}", statusCode: 400,
                title: "Validation failed", type: "validation")
            : null;
    }
}
