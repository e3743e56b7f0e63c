/*
 * Maps stock-entry and stock-count endpoints under two route groups with different access rules.
 * Stock entries need an authenticated user, a valid license and the "sale.checkout" capability,
 * but not the Management policy. Stock counts need Management plus a valid license. Each handler
 * passes its inputs to one service, and ResultProblemMapper.Match turns the service result into
 * either a success response or a problem response. Successful values are reshaped into response
 * DTOs or small anonymous objects.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Inventory;
using Pellenex.Domain.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Stok girişi + stok sayımı endpoint'leri (Stok Sayım Modülü feature).
///
/// Stok girişi bilerek Management politikası istemez; giriş yetkisi
/// [EnterStockService] içinde ayrıca denetlenir.
/// </summary>
public static class InventoryEndpoints
{
    public static IEndpointRouteBuilder MapInventoryEndpoints(this IEndpointRouteBuilder app)
    {
        var enter = app.MapGroup("/api/v1/stock-entries")
                       .RequireAuthorization()
                       .RequireValidLicense()
                       .RequireCapability("sale.checkout");

        // The user is loaded inside ReadScope using the session's user id. With no id in the
        // session, null is passed to EnterStockService.IsAllowed, and the reply is only { allowed
        // } rather than an error.
        enter.MapGet("/access", (IUnitOfWork uow, IUserRepository users, IPosSession session, CancellationToken ct) =>
                ReadScope.ReadAsync(uow, async c =>
                {
                    User? user = session.UserId is { } uid ? await users.GetByIdAsync(uid, c) : null;
                    return new { allowed = EnterStockService.IsAllowed(user) };
                }, ct));

        // Route is the group root. All four request fields are passed through unchanged, and the
        // new entry's id comes back wrapped as { id }.
        enter.MapPost(string.Empty, async (EnterStockRequest req, EnterStockService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(req.RequestId, req.ProductId, req.Quantity, req.Note, ct),
                id => Results.Ok(new { id })));

        var counts = app.MapGroup("/api/v1/stock-counts")
                        .RequireAuthorization(PolicyNames.Management)
                        .RequireValidLicense();

        // Starts a count from a name and a note and returns the new count's id as { id }.
        counts.MapPost(string.Empty, async (
                Pellenex.Api.Contracts.Dto.StartStockCountRequest req,
                StartStockCountService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(req.Name, req.Note, ct),
                id => Results.Ok(new { id })));

        // Each service row is projected into a StockCountListResponse and materialized into a list
        // before it is serialized.
        counts.MapGet(string.Empty, async (ListStockCountsService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(ct),
                rows => Results.Ok(rows.Select(x => new StockCountListResponse(
                    x.Id, x.Code, x.Name, x.Status, x.StartedAtUtc, x.ItemCount)).ToList())));

        // Returns the count header plus its items. Each item's expected and counted quantities and
        // their difference are copied as the service computed them.
        counts.MapGet("/{id:guid}", async (Guid id, GetStockCountService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(id, ct),
                x => Results.Ok(new StockCountDetailResponse(
                    x.Id, x.BranchId, x.WarehouseId, x.Code, x.Name, x.Status, x.StartedAtUtc,
                    x.CompletedAtUtc, x.Note,
                    x.Items.Select(i => new StockCountItemResponse(
                        i.Id, i.ProductId, i.ProductName, i.ExpectedQty, i.CountedQty, i.Difference)).ToList()))));

        // The service's success value is discarded, and the client only receives { ok = true }.
        counts.MapPut("/{id:guid}/items", async (
                Guid id,
                Pellenex.Api.Contracts.Dto.UpsertStockCountItemRequest req,
                UpsertStockCountItemService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(id, req.ProductId, req.CountedQty, ct),
                _ => Results.Ok(new { ok = true })));

        // Completing a count returns the adjusted and skipped counts together with the positive
        // and negative totals.
        counts.MapPost("/{id:guid}/complete", async (Guid id, CompleteStockCountService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(id, ct),
                x => Results.Ok(new StockCountResultResponse(
                    x.AdjustedCount, x.TotalPositive, x.TotalNegative, x.SkippedCount))));

        // On success only { cancelled = true } is returned.
        counts.MapPost("/{id:guid}/cancel", async (Guid id, CancelStockCountService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ExecuteAsync(id, ct),
                _ => Results.Ok(new { cancelled = true })));

        return app;
    }
}

/// <summary>
/// Request body for POST /api/v1/stock-entries; all four fields are forwarded to
/// EnterStockService.ExecuteAsync.
/// </summary>
public sealed record EnterStockRequest(Guid RequestId, Guid ProductId, decimal Quantity, string? Note);
