/*
 * Maps staff-side routes for guest order requests and waiter calls and declares the JSON body
 * records for these calls. Each handler passes its inputs to a staff service and returns 200 with
 * the result, or the outcome of ResultProblemMapper.Match.
 */
namespace Pellenex.Api.Guest;

using System.Collections.Generic;
using System.Security.Claims;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Catalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

public sealed record GuestSessionBody(string T);

public sealed record GuestCallBody(string Kind);

public sealed record GuestOrderBody(Guid RequestId, List<GuestOrderLineBody> Lines);

public sealed record GuestOrderLineBody(
    Guid ProductId,
    List<Guid>? OptionIds,
    int Quantity,
    string? Note);

public sealed record AcceptQrOrderRequest(Guid RequestId, bool Hold);

public sealed record RejectQrOrderRequest(Guid RequestId, string? Reason);

/// <summary>
/// Staff-side endpoints for guest order requests and waiter calls. Every route needs an authenticated user and the
/// QrOrders licence module.
/// </summary>
public static class QrOrderEndpoints
{
    public static IEndpointRouteBuilder MapQrOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // Authorization and the module check sit on the group, so each route below inherits both
        // and adds its own capability.
        RouteGroupBuilder group = app.MapGroup("/api/v1/qr-orders").RequireAuthorization()
            .RequireModule(LicenseModule.QrOrders);

        // status is an optional query value, null when absent, passed straight to ListAsync.
        group.MapGet("", async (string? status, QrOrderStaffService svc, CancellationToken ct) =>
        {
            IReadOnlyList<QrOrderRequestView> items = await svc.ListAsync(status, ct).ConfigureAwait(false);
            return Results.Ok(items);
        }).RequireCapability("table.read");

        // The body is optional: without it RequestId is null and Hold is false. A success response
        // carries only Request, SaleId, Held and KitchenTicketCount.
        group.MapPost("/{id:guid}/accept", async (Guid id, AcceptQrOrderRequest? req, QrOrderStaffService svc, CancellationToken ct) =>
        {
            return ResultProblemMapper.Match(
                await svc.AcceptAsync(id, req?.RequestId, req?.Hold ?? false, ct).ConfigureAwait(false),
                r => Results.Ok(new { r.Request, r.SaleId, r.Held, r.KitchenTicketCount }));
        }).RequireCapability("sale.append");

        // Without a body, RequestId and Reason both reach RejectAsync as null.
        group.MapPost("/{id:guid}/reject", async (Guid id, RejectQrOrderRequest? req, QrOrderStaffService svc, CancellationToken ct) =>
        {
            return ResultProblemMapper.Match(
                await svc.RejectAsync(id, req?.RequestId, req?.Reason, ct).ConfigureAwait(false), v => Results.Ok(v));
        }).RequireCapability("sale.append");

        // Waiter calls from the guest menu, under the same gate.
        RouteGroupBuilder calls = app.MapGroup("/api/v1/table-calls").RequireAuthorization()
            .RequireModule(LicenseModule.QrOrders).RequireCapability("table.read");
        // Every route in this group, acknowledge included, needs only table.read, unlike accept
        // and reject.
        calls.MapGet("", async (TableCallStaffService svc, CancellationToken ct) =>
            Results.Ok(await svc.ListOpenAsync(ct).ConfigureAwait(false)));
        calls.MapPost("/{id:guid}/acknowledge", async (Guid id, TableCallStaffService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.AcknowledgeAsync(id, ct).ConfigureAwait(false), v => Results.Ok(v)));

        // Returns the same builder so further Map calls can chain.
        return app;
    }
}
