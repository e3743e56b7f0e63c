/*
 * Maps the table-visit HTTP routes under /api/v1, and every route needs an authenticated user and
 * the Tables license module. The write routes (seat, guest count, waiter, close, add or remove a
 * table) each call one TableVisitService method. ResultProblemMapper then turns the result into a
 * 200 with a visit DTO or a problem response. The read routes open a unit of work and limit rows
 * to the session's branch. Waiter history also checks the caller's role, so a waiter sees history
 * only for their own open visit. The device id recorded by seat and waiter assignment comes from
 * the caller's "device_id" claim.
 */
using System.Data;
using System.Security.Claims;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Tables;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Pellenex.Api.Endpoints;

public static partial class TableVisitEndpoints
{
    public static IEndpointRouteBuilder MapTableVisitEndpoints(this IEndpointRouteBuilder app)
    {
        // Auth and the license module apply to every route added to this group. Each route then
        // adds its own capability or role policy.
        var g = app.MapGroup("/api/v1")
            .RequireAuthorization()
            .RequireModule(LicenseModule.Tables);

        g.MapPost("/tables/{tableId:guid}/visit", async (
                Guid tableId,
                SeatTableVisitRequest? req,
                ClaimsPrincipal user,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            // An empty body is accepted here. The all-null request passes null guest count, waiter
            // and request id to the service instead of dereferencing a missing body.
            req ??= new SeatTableVisitRequest(null, null, null);
            // DeviceId is null when the claim is absent or is not a GUID, and the service receives
            // that null as is.
            var r = await svc.SeatAsync(tableId, req.GuestCount, req.WaiterUserId, req.RequestId, DeviceId(user), ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.append");

        g.MapPatch("/visits/{visitId:guid}", async (
                Guid visitId,
                UpdateTableVisitRequest req,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            var r = await svc.UpdateGuestCountAsync(visitId, req.GuestCount, req.RequestId, ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.append");

        g.MapPost("/visits/{visitId:guid}/waiter", async (
                Guid visitId,
                AssignVisitWaiterRequest req,
                ClaimsPrincipal user,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            var r = await svc.AssignWaiterAsync(visitId, req.WaiterUserId, req.RequestId, DeviceId(user), ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.append");

        g.MapPost("/visits/{visitId:guid}/close", async (
                Guid visitId,
                CloseTableVisitRequest? req,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            // The close body is optional, so with no body the request id reaches the service as
            // null.
            var r = await svc.CloseAsync(visitId, req?.RequestId, ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.append");

        g.MapPost("/visits/{visitId:guid}/tables", async (
                Guid visitId,
                AddVisitTableRequest req,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            // Adding and removing tables need "sale.move", while seat, guest count, waiter and
            // close need "sale.append".
            var r = await svc.AddTableAsync(visitId, req.TableId, req.RequestId, ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.move");

        g.MapDelete("/visits/{visitId:guid}/tables/{tableId:guid}", async (
                Guid visitId,
                Guid tableId,
                [FromQuery] Guid? requestId,
                [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] RemoveVisitTableRequest? req,
                TableVisitService svc,
                CancellationToken ct) =>
        {
            // The body's request id wins over the query string. For example, with no body and
            // ?requestId=X the service gets X, and with neither it gets null.
            var r = await svc.RemoveTableAsync(visitId, tableId, req?.RequestId ?? requestId, ct);
            return ResultProblemMapper.Match(r, row => Results.Ok(ToDto(row)));
        }).RequireCapability("sale.move");

        g.MapGet("/visits/open", async (
                IPosSession session,
                IUnitOfWork uow,
                ITableVisitRepository repo,
                CancellationToken ct) =>
            await ReadScope.ReadAsync(
                uow,
                async c =>
                {
                    // The branch comes from the POS session rather than the request, so only open
                    // visits of the caller's branch are listed.
                    var rows = await repo.ListOpenAsync(session.BranchId, c);
                    return rows.Select(ToDto).ToList();
                },
                ct)
        )
        .RequireCapability("table.read");

        // The visit id is already known, so the resolver just returns it without a query.
        g.MapGet("/visits/{visitId:guid}/waiter-history", (
                Guid visitId,
                IPosSession session,
                ICurrentUser user,
                IUnitOfWork uow,
                ITableVisitRepository repo,
                CancellationToken ct) =>
            ReadWaiterHistoryResultAsync(uow, repo, session, user, _ => Task.FromResult<Guid?>(visitId), ct))
            .RequireAuthorization(WaiterHistoryReaders);

        // Finds the open visit on this table inside the handler's transaction. If the table has no
        // open visit the handler answers 404.
        g.MapGet("/tables/{tableId:guid}/visit/waiter-history", (
                Guid tableId,
                IPosSession session,
                ICurrentUser user,
                IUnitOfWork uow,
                ITableVisitRepository repo,
                CancellationToken ct) =>
            ReadWaiterHistoryResultAsync(uow, repo, session, user, c => repo.FindOpenVisitIdByTableAsync(tableId, c), ct))
            .RequireAuthorization(WaiterHistoryReaders);

        return app;
    }

    /// <summary>
    /// Sent as the forbidden problem detail when a waiter asks for history of a visit that fails
    /// IsOwnOpenVisit.
    /// </summary>
    public const string WaiterHistoryForbiddenMessage =
        "Garson geçmişini yalnız size atanmış açık masada görebilirsiniz.";

    /// <summary>
    /// Admits these four roles only. The narrower waiter rule is checked per visit in
    /// ReadWaiterHistoryResultAsync.
    /// </summary>
    private static void WaiterHistoryReaders(Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder p)
        => p.RequireRole("Manager", "Admin", "Cashier", "Waiter");

    private static async Task<IResult> ReadWaiterHistoryResultAsync(
        IUnitOfWork uow,
        ITableVisitRepository repo,
        IPosSession session,
        ICurrentUser user,
        Func<CancellationToken, Task<Guid?>> resolveVisitId,
        CancellationToken ct)
    {
        // Runs all reads in one read-committed transaction. The finally block always rolls it
        // back, on every return and on exceptions, because nothing is written.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            var visitId = await resolveVisitId(ct);
            if (visitId is null)
            {
                return Results.NotFound();
            }

            var visit = await repo.GetRowAsync(visitId.Value, ct);
            // A visit from another branch gets the same 404 as a missing one.
            if (visit is null || visit.BranchId != session.BranchId)
            {
                return Results.NotFound();
            }

            // Only the Waiter role is restricted. Manager, Admin and Cashier can read history for
            // any visit in the branch.
            if (user.Role == UserRole.Waiter && !IsOwnOpenVisit(visit, user.UserId))
            {
                return ResultProblemMapper.ToProblem(Error.Forbidden(WaiterHistoryForbiddenMessage));
            }

            var history = await ReadWaiterHistoryAsync(repo, session, visitId.Value, ct);
            return Results.Ok(history);
        }
        finally
        {
            await uow.RollbackAsync(ct);
        }
    }

    /// <summary>
    /// All four conditions must hold. For example, a visit assigned to this waiter but with
    /// ClosedAtUtc set gives false, so the waiter is forbidden.
    /// </summary>
    private static bool IsOwnOpenVisit(TableVisitRow visit, Guid? userId)
        => userId is not null
           && visit.WaiterUserId == userId
           && visit.ClosedAtUtc is null
           && visit.Status == "Open";

    private static async Task<List<TableVisitWaiterAssignmentDto>?> ReadWaiterHistoryAsync(
        ITableVisitRepository repo,
        IPosSession session,
        Guid visitId,
        CancellationToken ct)
    {
        // Reads the visit again and repeats the branch check. On a mismatch it returns null
        // instead of a list.
        var visit = await repo.GetRowAsync(visitId, ct);
        if (visit is null || visit.BranchId != session.BranchId)
        {
            return null;
        }

        var rows = await repo.ListWaiterAssignmentRowsAsync(visitId, ct);
        // Copies each assignment row into a DTO: previous and new waiter with names, who assigned,
        // when, and from which device.
        return rows.Select(a => new TableVisitWaiterAssignmentDto(
            a.Id,
            a.VisitId,
            a.PreviousWaiterUserId,
            a.PreviousWaiterName,
            a.NewWaiterUserId,
            a.NewWaiterName,
            a.AssignedBy,
            a.AssignedByName,
            a.AssignedAtUtc,
            a.DeviceId,
            a.DeviceName)).ToList();
    }

    /// <summary>
    /// Yields null when the claim is missing or its value does not parse as a GUID.
    /// </summary>
    private static Guid? DeviceId(ClaimsPrincipal user)
        => Guid.TryParse(user.FindFirst("device_id")?.Value, out var d) ? d : null;
}
