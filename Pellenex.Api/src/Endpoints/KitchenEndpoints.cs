/*
 * Exposes the kitchen display HTTP API: issuing tickets for a sale, item and ticket status
 * changes, pickup and delivery handoff, board and queue reads, and station and routing-rule
 * management. Action endpoints hand their work to kitchen services and turn each returned result
 * into a response through ResultProblemMapper, with either a body or 204. Read endpoints run their
 * repository calls inside ReadScope.ReadAsync. Station and routing writes open their own
 * transaction on the injected unit of work and must end every path in either CommitAsync or
 * RollbackAsync, which RollbackConflict helps with for 409 answers. All branch-scoped queries take
 * the branch from the current POS session rather than from the request.
 */
using System.Data;
using System.Linq;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Kitchen;
using Pellenex.Domain.Kitchen;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Kitchen Display System (KDS) endpoint'leri.
/// Fiş üretimi + ticket/kalem durum geçişleri + istasyon ve yönlendirme yönetimi.
///
/// 204 (NoContent) sadece 'state değiştirme' için;
/// 200 dönen endpoint'ler body ile ticket veya kalem bilgisi sağlar.
/// </summary>
public static class KitchenEndpoints
{
    /// <summary>
    /// Extension method that registers every route and returns the same builder so calls can be
    /// chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapKitchenEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on g, and on the nested management group, needs an authenticated
        // caller and the Kitchen license module; each route then adds its own capability or
        // policy.
        var g = app.MapGroup("/api/v1/kitchen")
            .RequireAuthorization()
            .RequireModule(Pellenex.Application.Abstractions.LicenseModule.Kitchen);

        // Fiş fırlat — manuel.
        // Fan-out: ürünler istasyonlara dağıtılır, çoklu istasyon varsa her biri ayrı fiş.
        g.MapPost("/issue-ticket", async (
            IssueTicketRequest req,
            Pellenex.Application.Services.Kitchen.IssueKitchenTicketService svc,
            CancellationToken ct) =>
        {
            // The station in the request is handed to the service along with the sale id; the
            // detailed result carries every ticket produced by the fan-out.
            var result = await svc.ExecuteDetailedAsync(req.SaleId, req.Station, ct);
            // On success the first issued ticket's id goes out as the top-level id, and every
            // ticket gets a summary row; a missing station name falls back to the station code.
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Application.Services.Kitchen.IssuedKitchenTickets>(result, issued => Results.Ok(new IssueTicketResponse(
                issued.Tickets[0].Ticket.Id,
                issued.Tickets
                    .Select(x => new KitchenTicketSummaryResponse(
                        x.Ticket.Id, x.Ticket.Number, x.Ticket.Station,
                        x.StationName ?? x.Ticket.Station,
                        x.Items.Count, x.PrintStatus))
                    .ToList())));
        }).RequireCapability("sale.append");

        // Ürün hazır/iptal
        g.MapPatch("/items/{itemId:guid}/status", async (
            Guid itemId,
            UpdateItemStatusRequest req,
            Pellenex.Application.Services.Kitchen.UpdateKitchenItemStatusService svc,
            CancellationToken ct) =>
        {
            // Unlike the Match-based routes, this one sends no body on success, only 204, and maps
            // a failure's error to a problem response.
            var result = await svc.ExecuteAsync(itemId, req.NewStatus, ct);
            return result.IsSuccess
                ? Results.NoContent()
                : Pellenex.Api.Bootstrap.ResultProblemMapper.ToProblem(result.Error);
        }).RequireCapability("kitchen.prepare");

        // Ticket toplu durum geçiş (start, ready, served, void)
        g.MapPost("/tickets/{ticketId:guid}/advance", async (
            Guid ticketId,
            AdvanceKitchenTicketRequest req,
            Pellenex.Application.Services.Kitchen.AdvanceKitchenTicketService svc,
            CancellationToken ct) =>
        {
            // Moves the whole ticket to the requested status and returns the ticket with its items
            // so the client can redraw without a second call.
            var result = await svc.ExecuteAsync(ticketId, req.NewStatus, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Application.Services.Kitchen.KitchenTicketResult>(result, r => Results.Ok(KitchenMappers.ToResponse(r.Ticket, r.Items)));
        }).RequireCapability("kitchen.prepare");

        // KDS geri alma (undo)
        g.MapPost("/items/{itemId:guid}/undo-ready", async (
            Guid itemId,
            Pellenex.Application.Services.Kitchen.UndoKitchenReadyService svc,
            CancellationToken ct) =>
        {
            // Reverts one item from ready and returns the updated item; failures come back as a
            // problem response through Match.
            var result = await svc.UndoItemAsync(itemId, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Domain.Kitchen.KitchenTicketItem>(result, item => Results.Ok(KitchenMappers.ToResponse(item)));
        }).RequireCapability("kitchen.prepare");

        // Ticket-level undo: the same service as the item route, but it returns the ticket
        // together with all its items.
        g.MapPost("/tickets/{ticketId:guid}/undo-ready", async (
            Guid ticketId,
            Pellenex.Application.Services.Kitchen.UndoKitchenReadyService svc,
            CancellationToken ct) =>
        {
            // Any error from the service becomes a problem response; success maps both the ticket
            // and its item list.
            var result = await svc.UndoTicketAsync(ticketId, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Application.Services.Kitchen.KitchenTicketResult>(result, r => Results.Ok(KitchenMappers.ToResponse(r.Ticket, r.Items)));
        }).RequireCapability("kitchen.prepare");

        // Slot teslim (hazır → servis alınıyor)
        g.MapPost("/items/{itemId:guid}/pickup", async (
            Guid itemId,
            Pellenex.Application.Services.Kitchen.KitchenServiceHandoffService svc,
            CancellationToken ct) =>
        {
            // Pickup and delivery go through the handoff service and need the service.deliver
            // capability instead of kitchen.prepare.
            var result = await svc.PickUpAsync(itemId, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Domain.Kitchen.KitchenTicketItem>(result, item => Results.Ok(KitchenMappers.ToResponse(item)));
        }).RequireCapability("service.deliver");

        // Tek kalemi servise ver.
        g.MapPost("/items/{itemId:guid}/deliver", async (
            Guid itemId,
            Pellenex.Application.Services.Kitchen.KitchenServiceHandoffService svc,
            CancellationToken ct) =>
        {
            // Delivers one item and echoes its new state back in the body.
            var result = await svc.DeliverItemAsync(itemId, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Domain.Kitchen.KitchenTicketItem>(result, item => Results.Ok(KitchenMappers.ToResponse(item)));
        }).RequireCapability("service.deliver");

        // Tüm ticket teslim.
        g.MapPost("/tickets/{ticketId:guid}/deliver", async (
            Guid ticketId,
            Pellenex.Application.Services.Kitchen.KitchenServiceHandoffService svc,
            CancellationToken ct) =>
        {
            // Delivers every item of the ticket in one service call and returns the resulting
            // ticket and its items.
            var result = await svc.DeliverTicketAsync(ticketId, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Application.Services.Kitchen.KitchenTicketResult>(result, r => Results.Ok(KitchenMappers.ToResponse(r.Ticket, r.Items)));
        }).RequireCapability("service.deliver");

        // Geriye dönük uyumluluk (eski path).
        g.MapPost("/tickets/{ticketId:guid}/mark-served", async (
            Guid ticketId,
            Pellenex.Application.Services.Kitchen.KitchenServiceHandoffService svc,
            CancellationToken ct) =>
        {
            // Calls the same DeliverTicketAsync as the deliver route, but answers 204 with no body
            // on success, matching the older route's contract.
            var result = await svc.DeliverTicketAsync(ticketId, ct);
            return result.IsSuccess ? Results.NoContent() : Pellenex.Api.Bootstrap.ResultProblemMapper.ToProblem(result.Error);
        }).RequireCapability("service.deliver");

        // Hazır slot iade
        g.MapPost("/items/{itemId:guid}/release", async (
            Guid itemId,
            ReleaseKitchenItemRequest req,
            Pellenex.Application.Services.Kitchen.ReleaseKitchenItemService svc,
            CancellationToken ct) =>
        {
            // Release takes a reason from the body and is gated by the Management policy rather
            // than a capability.
            var result = await svc.ExecuteAsync(itemId, req.Reason, ct);
            return Pellenex.Api.Bootstrap.ResultProblemMapper.Match<Pellenex.Domain.Kitchen.KitchenTicketItem>(result, item => Results.Ok(KitchenMappers.ToResponse(item)));
        }).RequireAuthorization("Management");

        // ════════════════════════════════════════════════════════════════════
        // Atomik KDS board snapshot'ı (RepeatableRead okuma).
        // station filtresi opsiyoneldir — toplam board için station=null.
        // includeItems — true ise ticket satırları snapshot'a gömülür.
        // sinceVersion — repository'ye delta için iletilir.
        // ════════════════════════════════════════════════════════════════════
        g.MapGet("/open-tickets", (
            string? station,
            bool? includeItems,
            long? sinceVersion,
            IUnitOfWork uow,
            IKitchenWorkflowRepository workflow,
            IKitchenStationRepository stations,
            IPosSession session,
            IClock clock,
            CancellationToken ct) =>
        {
            // The whole board read runs in one RepeatableRead scope, so ticket changes and the
            // station list come from a consistent view.
            return Pellenex.Api.Bootstrap.ReadScope.ReadAsync<KitchenSnapshotResponse>(uow, IsolationLevel.RepeatableRead, async c =>
            {
                // The board covers only the last 24 hours; with the clock at 12:00 UTC the window
                // starts at 12:00 UTC the previous day, and that start is echoed back as
                // BoardSinceUtc.
                var boardSinceUtc = clock.UtcNow.AddHours(-24);
                // The repository gets sinceVersion as given; a null value is passed through
                // unchanged.
                var changes = await workflow.ListBoardChangesAsync(
                    session.BranchId, station, boardSinceUtc, sinceVersion, c);

                // station name lookup için istasyonlar tek query
                var stationsList = await stations.ListByBranchAsync(session.BranchId, false, c);
                // Codes are matched ignoring case, so a ticket stored with "grill" finds a station
                // coded "GRILL"; ToDictionary throws if two stations share a code under that
                // comparison.
                var stationNames = stationsList.ToDictionary(
                    x => x.Code,
                    x => x.Name,
                    StringComparer.OrdinalIgnoreCase);

                // Items are grouped by ticket only when includeItems is exactly true; null or
                // false leaves lines null and no item lists are built.
                var lines = includeItems == true
                    ? changes.Items.ToLookup(i => i.TicketId)
                    : null;

                // A lookup returns an empty sequence for a missing key, so with items requested a
                // ticket that has no item rows in the changes gets an empty list instead of null.
                var ticketsResponse = changes.Tickets
                    .Select(t => KitchenMappers.ToResponse(
                        t,
                        lines?[t.Id].ToList(),
                        stationNames.TryGetValue(t.Station, out var nm) ? nm : t.Station))
                    .ToList();

                // Cursor, Full and RemovedTicketIds come straight from the repository result, so
                // the client can apply the snapshot either as a full board or as a delta.
                return new KitchenSnapshotResponse(
                    ProducedAtUtc: changes.ProducedAtUtc,
                    Tickets: ticketsResponse,
                    Cursor: changes.Cursor,
                    Full: changes.Full,
                    RemovedTicketIds: changes.RemovedTicketIds,
                    BoardSinceUtc: boardSinceUtc);
            }, ct);
        }).RequireCapability("kitchen.read");

        // ════════════════════════════════════════════════════════════════════
        // İstasyon CRUD + Routing kuralları
        // ════════════════════════════════════════════════════════════════════

        g.MapGet("/stations", async (
            IUnitOfWork uow,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct) =>
        {
            // This overload of ReadAsync is called without an isolation level, unlike the board
            // read.
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenStationResponse>>(uow, async c =>
            {
                // The branch's stations are read with true as the second argument, whereas the
                // management list below passes false.
                var list = await stations.ListByBranchAsync(session.BranchId, true, c);
                return list.Select(ToResponse).ToList();
            }, ct);
        });

        // Nested under g, so these routes sit below /api/v1/kitchen/management, keep the group's
        // auth and module requirements and also need the Management policy.
        var mgmt = g.MapGroup("/management").RequireAuthorization("Management");

        mgmt.MapGet("/stations", async (
            IUnitOfWork uow,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct) =>
        {
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenStationResponse>>(uow, async c =>
            {
                // Same mapping as the public list, but calls the repository with false as the
                // second argument.
                var list = await stations.ListByBranchAsync(session.BranchId, false, c);
                return list.Select(ToResponse).ToList();
            }, ct);
        });

        mgmt.MapPost("/stations", async (
            KitchenStationRequest req,
            IUnitOfWork uow,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct) =>
        {
            // Validation and the default-must-be-active rule run before any transaction opens, so
            // these early returns have nothing to roll back.
            var validationError = ValidateStation(req);
            if (validationError is not null)
                return Results.BadRequest(new { error = validationError });
            if (req.IsDefault && !req.IsActive)
                return Results.Conflict(new { error = "Varsayılan istasyon aktif olmalıdır." });

            // From here on every path must commit or roll back; the catch block covers exceptions.
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // When the new station is to be the default, the repository call clears the
                // default elsewhere in the branch; null is passed as the excluded id because the
                // new row does not exist yet.
                if (req.IsDefault)
                    await stations.ClearDefaultExceptAsync(session.BranchId, null, ct);

                // Code and name are trimmed before storing; validation has already made sure
                // neither is blank, so the trimmed values are not empty.
                var entity = new KitchenStation
                {
                    BranchId = session.BranchId,
                    Code = req.Code.Trim(),
                    Name = req.Name.Trim(),
                    IsDefault = req.IsDefault,
                    IsActive = req.IsActive,
                    SortOrder = req.SortOrder
                };
                await stations.InsertAsync(entity, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(ToResponse(entity));
            }
            catch
            {
                // Any exception after BeginAsync rolls the transaction back and is then rethrown
                // unchanged, so the caller still sees the original error.
                await uow.RollbackAsync(ct);
                throw;
            }
        });

        mgmt.MapPut("/stations/{id:guid}", async (
            Guid id,
            KitchenStationRequest req,
            IUnitOfWork uow,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct) =>
        {
            // Same checks as create: blank code or name gives 400, and a request for an inactive
            // default gives 409.
            var validationError = ValidateStation(req);
            if (validationError is not null)
                return Results.BadRequest(new { error = validationError });
            if (req.IsDefault && !req.IsActive)
                return Results.Conflict(new { error = "Varsayılan istasyon aktif olmalıdır." });

            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // The lookup is scoped to the session's branch, so an id from another branch is
                // treated as not found.
                var station = await stations.GetForBranchAsync(id, session.BranchId, ct);
                if (station is null)
                {
                    // The transaction is already open, so it is rolled back before answering 404.
                    await uow.RollbackAsync(ct);
                    return Results.NotFound();
                }

                // Checks the stored flag, not the request: the current default cannot be
                // deactivated even if the request also removes its default flag.
                if (station.IsDefault && !req.IsActive)
                    return await RollbackConflict(uow, "Varsayılan istasyon pasifleştirilemez.", ct);

                // Removing the default flag from the current default is allowed only if some other
                // station in the branch is already both default and active; otherwise the answer
                // is 409.
                if (station.IsDefault && !req.IsDefault)
                {
                    var all = await stations.ListByBranchAsync(session.BranchId, false, ct);
                    var hasOtherDefault = all.Any(x => x.Id != id && x.IsDefault && x.IsActive);
                    if (!hasOtherDefault)
                        return await RollbackConflict(uow,
                            "Varsayılan istasyon değişikliği için önce başka bir varsayılan istasyon seçin.", ct);
                }

                // Passing this station's id excludes it from the clearing, so it keeps the flag
                // that is set just below.
                if (req.IsDefault)
                    await stations.ClearDefaultExceptAsync(session.BranchId, id, ct);

                // Every editable field is overwritten from the request before the single
                // UpdateAsync call.
                station.Code = req.Code.Trim();
                station.Name = req.Name.Trim();
                station.IsDefault = req.IsDefault;
                station.IsActive = req.IsActive;
                station.SortOrder = req.SortOrder;
                await stations.UpdateAsync(station, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(ToResponse(station));
            }
            catch
            {
                await uow.RollbackAsync(ct);
                throw;
            }
        });

        mgmt.MapDelete("/stations/{id:guid}", async (
            Guid id,
            IUnitOfWork uow,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct) =>
        {
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // Branch-scoped lookup; a station in another branch yields 404 after rollback.
                var s = await stations.GetForBranchAsync(id, session.BranchId, ct);
                if (s is null)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound();
                }

                // The default station cannot be deleted; the transaction is rolled back and 409 is
                // returned.
                if (s.IsDefault)
                    return await RollbackConflict(uow, "Varsayılan hazırlık istasyonu silinemez.", ct);

                // Soft-deletes the station together with its routing rules and gets back the
                // number of rules removed, which the response reports as deletedRules.
                var ruleCount = await stations.SoftDeleteWithRulesAsync(id, session.BranchId, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(new { id, deletedRules = ruleCount });
            }
            catch
            {
                await uow.RollbackAsync(ct);
                throw;
            }
        });

        mgmt.MapGet("/routing-rules", async (
            IUnitOfWork uow,
            IKitchenRoutingRepository routing,
            IPosSession session,
            CancellationToken ct) =>
        {
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenRoutingRuleResponse>>(uow, async c =>
            {
                // Each rule carries either a product or a category key, mirroring the two PUT
                // routes below.
                var rules = await routing.ListRulesAsync(session.BranchId, c);
                return rules.Select(r => new KitchenRoutingRuleResponse(r.Id, r.ProductId, r.CategoryId, r.StationId)).ToList();
            }, ct);
        });

        // Product rule: the product id is set and the category is null, and SetRoutingRule does
        // the upsert or removal.
        mgmt.MapPut("/routing-rules/product/{productId:guid}", async (
            Guid productId,
            KitchenRoutingRuleRequest req,
            IUnitOfWork uow,
            IKitchenRoutingRepository routing,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct)
            => await SetRoutingRule(productId, null, req, uow, routing, stations, session.BranchId, ct));

        // Category rule: the mirror of the product route, with the category id set and the product
        // null.
        mgmt.MapPut("/routing-rules/category/{categoryId:guid}", async (
            Guid categoryId,
            KitchenRoutingRuleRequest req,
            IUnitOfWork uow,
            IKitchenRoutingRepository routing,
            IKitchenStationRepository stations,
            IPosSession session,
            CancellationToken ct)
            => await SetRoutingRule(null, categoryId, req, uow, routing, stations, session.BranchId, ct));

        // Lists the branch's service queue for staff holding service.deliver.
        g.MapGet("/service-queue", async (
            IUnitOfWork uow,
            IKitchenWorkflowRepository workflow,
            IPosSession session,
            CancellationToken ct) =>
        {
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenServiceQueueItemResponse>>(uow, async c =>
            {
                // Rows are read for the session's branch and each one is mapped to a queue
                // response.
                var rows = await workflow.ListServiceQueueAsync(session.BranchId, c);
                return rows.Select(r => KitchenMappers.ToResponse(r)).ToList();
            }, ct);
        }).RequireCapability("service.deliver");

        g.MapGet("/tickets/{ticketId:guid}/items", async (
            Guid ticketId,
            IUnitOfWork uow,
            IKitchenTicketItemRepository repo,
            CancellationToken ct) =>
        {
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenTicketItemResponse>>(uow, async c =>
            {
                // Lists the ticket's items by ticket id alone; this route takes no session.
                var items = await repo.ListByTicketAsync(ticketId, c);
                return items.Select(i => KitchenMappers.ToResponse(i)).ToList();
            }, ct);
        }).RequireCapability("kitchen.read");

        // Sale-scoped tickets (read-only)
        app.MapGet("/api/v1/sales/{saleId:guid}/kitchen-tickets", async (
            Guid saleId,
            IUnitOfWork uow,
            IKitchenTicketRepository repo,
            CancellationToken ct) =>
        {
            return await Pellenex.Api.Bootstrap.ReadScope.ReadAsync<List<KitchenTicketResponse>>(uow, async c =>
            {
                var tickets = await repo.ListBySaleAsync(saleId, c);
                return tickets.Select(t => KitchenMappers.ToResponse(t)).ToList();
            }, ct);
        }).RequireAuthorization()
          .RequireModule(Pellenex.Application.Abstractions.LicenseModule.Kitchen)
          .RequireCapability("kitchen.read");

        // Returns the original builder, not a group, so callers keep working at the root.
        return app;
    }

    /// <summary>
    /// Shared mapping for station responses, used by both list routes, create and update.
    /// </summary>
    private static KitchenStationResponse ToResponse(KitchenStation station)
        => new(station.Id, station.Code, station.Name, station.IsDefault, station.IsActive, station.SortOrder);

    /// <summary>
    /// Returns the first error found, checking code before name, or null when both are non-blank.
    /// </summary>
    private static string? ValidateStation(KitchenStationRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Code))
            return "İstasyon kodu boş olamaz.";
        if (string.IsNullOrWhiteSpace(req.Name))
            return "İstasyon adı boş olamaz.";
        return null;
    }

    /// <summary>
    /// Used only while a transaction is open: it rolls back before building the 409 body so no
    /// transaction is left pending.
    /// </summary>
    private static async Task<IResult> RollbackConflict(
        IUnitOfWork uow,
        string error,
        CancellationToken ct)
    {
        await uow.RollbackAsync(ct);
        return Results.Conflict(new { error });
    }

    /// <summary>
    /// Upserts or removes one routing rule inside its own transaction; the two callers always pass
    /// exactly one of productId or categoryId.
    /// </summary>
    private static async Task<IResult> SetRoutingRule(
        Guid? productId,
        Guid? categoryId,
        KitchenRoutingRuleRequest req,
        IUnitOfWork uow,
        IKitchenRoutingRepository routing,
        IKitchenStationRepository stations,
        Guid branchId,
        CancellationToken ct)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // A null StationId means remove: the rule for that key is soft-deleted and 204 is
            // returned.
            if (req.StationId is null)
            {
                await routing.SoftDeleteRuleAsync(branchId, productId, categoryId, ct);
                await uow.CommitAsync(ct);
                return Results.NoContent();
            }

            // The target station must belong to the branch and be active; otherwise the
            // transaction is rolled back and the answer is 409.
            var station = await stations.GetForBranchAsync(req.StationId.Value, branchId, ct);
            if (station is null || !station.IsActive)
                return await RollbackConflict(uow, "Aktif bir hazırlık istasyonu seçin.", ct);

            // Looks up the existing rule by the same product or category key used for the removal.
            var existing = await routing.FindRuleAsync(branchId, productId, categoryId, ct);
            if (existing is null)
            {
                // Example: a PUT for product P with station S and no rule yet inserts BranchId,
                // ProductId=P, CategoryId=null, StationId=S; a second PUT only changes StationId.
                var created = new KitchenRoutingRule
                {
                    BranchId = branchId,
                    ProductId = productId,
                    CategoryId = categoryId,
                    StationId = station.Id
                };
                await routing.InsertAsync(created, ct);
                existing = created;
            }
            else
            {
                existing.StationId = station.Id;
                await routing.UpdateAsync(existing, ct);
            }

            await uow.CommitAsync(ct);
            // The response reuses the keys it was called with and the validated station's id; the
            // rule id comes from the inserted or updated entity.
            return Results.Ok(new KitchenRoutingRuleResponse(existing.Id, productId, categoryId, station.Id));
        }
        catch
        {
            // Any failure during the upsert rolls back the transaction and rethrows the exception.
            await uow.RollbackAsync(ct);
            throw;
        }
    }
}
