/*
 * Maps the HTTP routes for sales. The bakkal group handles one-step checkout, the restoran group
 * handles the table sale lifecycle, and a shared group holds reads, refunds, receipts and
 * documents. Most mutating handlers pass the request body, including any client RequestId and
 * ApprovalToken, to one application service and turn its Result into an HTTP response through
 * Match or ResultProblemMapper. Read handlers run their repository calls inside ReadScope over the
 * injected IUnitOfWork. Handlers that read one sale first run BranchVisible, either inline or
 * through BranchHiddenAsync in its own rolled-back transaction, so a sale from another branch
 * comes back as not found.
 */
namespace Pellenex.Api.Endpoints;

using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Documents;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Identity;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Mvc;

/// <summary>Satış: bakkal checkout + restoran masa açık satışı.</summary>
public static class SalesEndpoints
{
    /// <summary>
    /// Extension method called once at startup; it returns the same builder so the call can be
    /// chained. Authorization, module and capability checks are stacked per group and per route, so
    /// moving a route to another group changes which checks it inherits.
    /// </summary>
    public static IEndpointRouteBuilder MapSalesEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group needs an authenticated user and the Bakkal licence module, on
        // top of its own capability.
        var bakkal = app.MapGroup("/api/v1/sales/bakkal").RequireAuthorization().RequireModule(Application.Abstractions.LicenseModule.Bakkal);
        bakkal.MapPost("/checkout", async (BakkalCheckoutRequest req, CheckoutSaleService svc, CancellationToken ct) =>
        {
            // Request lines and payments are converted with ToDtoList before the call; RequestId
            // and PriceListId are forwarded as sent, including when null.
            var r = await svc.ExecuteAsync(
                req.Lines.ToDtoList(),
                req.Payments.ToDtoList(),
                req.CartDiscount, req.Note,
                ct,
                req.RequestId,
                req.PriceListId);
            // On success the new sale id is wrapped in CheckoutResponse; the failure path is left
            // to Match.
            return r.Match(id => Microsoft.AspNetCore.Http.Results.Ok(new CheckoutResponse(id)));
        }).RequireCapability("sale.checkout");

        // Only routes mapped on this group get the Restoran module check; the approval,
        // adjustment-reason and command-status routes below are mapped on app directly and require
        // only authorization.
        var restoran = app.MapGroup("/api/v1/sales/restoran").RequireAuthorization().RequireModule(Application.Abstractions.LicenseModule.Restoran);

        // PIN ile onay üretimi (İkram/Fire/iptal±) — yetki sınırlı kişilerin komutu için; çağıranın kendi yetkisi denetlenir.
        app.MapPost("/api/v1/approvals", async (CreateApprovalRequest req, CreateActionApprovalService svc, PinAttemptGuard guard, HttpContext http, CancellationToken ct) =>
        {
            // PIN sayacı sızdırmaz: kilitliyse 429, yanlış PIN'de sayaç artar; DOĞRU PIN'de kilitlenmeden düşer. "Yanlış" = kimlik doğrulama başarısız (yetki
            // reddi / yanlış yetenek / süresi dolmuş oturum sayaç artırmaz — o 401 çıkaran filtrelerden gelir).
            if (guard.TryBeginUser(http, req.ApproverUserId) is { } lock429) return PinAttemptGuard.TooManyAttempts(http, lock429);
            // Runs only after the guard has admitted this approver; a locked approver gets 429
            // before the PIN reaches the service.
            var r = await svc.ExecuteAsync(req.ApproverUserId, req.Pin, req.Capability, req.SaleId, ct);
            // A success clears the approver's counter. A failure that IsWrongPin does not classify
            // as a wrong PIN is refunded, so only real wrong PINs count toward the lock. For
            // example, a wrong PIN followed by a capability refusal leaves the count at one.
            if (r.IsSuccess) guard.SucceededUser(http, req.ApproverUserId);
            else if (!AuthenticatePinService.IsWrongPin(r.Error)) guard.RefundUser(http, req.ApproverUserId);
            // Returns the approval id, its token and its UTC expiry. The void, comp, discount and
            // waiver requests below each carry an ApprovalToken field that is forwarded to their
            // service.
            return ResultProblemMapper.Match(r, rr => Microsoft.AspNetCore.Http.Results.Ok(new CreateApprovalResponse(rr.ApprovalId, rr.ApprovalToken, rr.ExpiresAtUtc)));
        }).RequireAuthorization().RequireRateLimiting("ApprovalRateLimit");

        // Aktif düzeltme önerileri (Void/Comp/Waste) — istemci izinli sebep seçer.
        app.MapGet("/api/v1/adjustment-reasons", async (string? kind, IUnitOfWork uow, Application.Abstractions.Repositories.IAdjustmentReasonRepository repo, CancellationToken ct) =>
        {
            // The pattern is an exact, case-sensitive match, so a null, missing or lower-case kind
            // such as "void" returns 400 before any database work.
            if (kind is not ("Void" or "Comp" or "Waste")) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "kind Void, Comp veya Waste olmalıdır." });
            // The repository call gets the token c that ReadScope supplies, not ct directly.
            return await ReadScope.ReadAsync<List<AdjustmentReasonResponse>>(uow, async c =>
            {
                // Only active reasons of the requested kind come back; the projection keeps
                // RequiresApproval and SortOrder so the client can order the reasons and ask for
                // an approval.
                var reasons = await repo.ListActiveAsync(kind, c);
                return reasons.Select(x => new AdjustmentReasonResponse(x.Id, x.Code, x.Name, x.Kind, x.RequiresApproval, x.SortOrder)).ToList();
            }, ct);
        }).RequireAuthorization().RequireCapability("table.read");

        // Komut (idempotency) durumu — sorgu; (RequestId, BranchId).
        app.MapGet("/api/v1/commands/{requestId:guid}", async (Guid requestId, GetCommandStatusService svc, CancellationToken ct) =>
        {
            // Looks up the stored idempotency record for this RequestId and returns its status,
            // operation, result id, completion time and hint.
            var r = await svc.ExecuteAsync(requestId, ct);
            return r.Match(s => Microsoft.AspNetCore.Http.Results.Ok(new CommandStatusDto(s.RequestId, s.Status, s.Operation, s.ResultId, s.CompletedAtUtc, s.Hint)));
        }).RequireAuthorization();

        // Geçmiş tarihli manuel satış kaydı (mali fiş numarasıyla).
        restoran.MapPost("/manual-entry", async (ManualSaleEntryRequest req, ManualSaleEntryService svc, CancellationToken ct) =>
        {
            // SpecifyKind only relabels OccurredAtUtc as UTC and keeps the clock value as sent. A
            // missing CartDiscount becomes 0m, and FiscalReceiptNo is forwarded for the backdated
            // record.
            var r = await svc.ExecuteAsync(DateTime.SpecifyKind(req.OccurredAtUtc, DateTimeKind.Utc), req.Lines.ToDtoList(), req.Payments.ToDtoList(), req.CartDiscount ?? 0m, req.FiscalReceiptNo, req.Note, req.RequestId, ct);
            return r.Match(id => Microsoft.AspNetCore.Http.Results.Ok(new CheckoutResponse(id)));
        }).RequireCapability("sale.manual_entry");

        // Masadan aç veya mevcut siparişe ek (RequestId-idempotent — çifte tıklama aynı yanıtı verir). Mutfak fişi listesi yoksa null.
        restoran.MapPost("/add-items", async (RestoranAddItemsRequest req, OpenOrAppendSaleService svc, CancellationToken ct) =>
        {
            // Hold'lu gönderilen kalemler yanıtta ayrıca (Held) bildirilir.
            var r = req.TableId is { } tidReal && tidReal != Guid.Empty
                ? await svc.ExecuteAsync(req.ExistingSaleId, tidReal, req.NewLines.ToDtoList(), req.Station, req.Note, ct, req.RequestId, req.MenuHash, req.Hold)
                : await svc.AppendToOrderAsync(req.ExistingSaleId ?? Guid.Empty, req.NewLines.ToDtoList(), req.Station, req.Note, ct, req.RequestId, req.MenuHash, req.Hold);
            // The ternary above picks the path. A non-null, non-empty TableId opens or appends on
            // that table. Otherwise the items are appended to ExistingSaleId, and a null
            // ExistingSaleId is sent as Guid.Empty. When the result has no KitchenTickets, the
            // response list stays null instead of empty.
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new AddItemsResponse(x.SaleId, x.KitchenTicketId,
                x.KitchenTickets?.Select(t => new KitchenTicketSummaryResponse(t.Id, t.Number, t.Station, t.StationName, t.ItemCount, t.PrintStatus)).ToList(), x.AppendedToExisting, x.Held)));
        }).RequireCapability("sale.append");

        // Hold'lu kalemleri mutfağa gönderir; oluşan mutfak fişleri ve uyarılar döner.
        restoran.MapPost("/{saleId:guid}/fire", async (Guid saleId, FireSaleItemsRequest req, FireSaleItemsService svc, CancellationToken ct) =>
        {
            // SaleItemIds and CourseNo are forwarded as sent; which held items get sent to the
            // kitchen is decided by the service, and its warnings are passed straight into the
            // response.
            var r = await svc.ExecuteAsync(saleId, req.RequestId, req.SaleItemIds, req.CourseNo, ct);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new FireSaleItemsResponse(x.SaleId, x.FiredSaleItemIds,
                x.KitchenTickets.Select(t => new KitchenTicketSummaryResponse(t.Id, t.Number, t.Station, t.StationName, t.ItemCount, t.PrintStatus)).ToList(), x.Warnings)));
        }).RequireCapability("sale.append");

        // Ödeme al ve satışı kapat: bakkal checkout'unun restoran karşılığı.
        restoran.MapPost("/{saleId:guid}/close-payment", async (Guid saleId, SettlePaymentsRequest req, CloseSaleWithPaymentService svc, CancellationToken ct) =>
        {
            // A missing Payments array becomes an empty one, so ToDtoList never sees null and the
            // service receives an empty payment list.
            var r = await svc.ExecuteAsync(saleId,
                (req.Payments ?? Array.Empty<PaymentRequest>()).ToDtoList(),
                ct,
                req.RequestId);
            // The response echoes the service's totals, change, revision and payment ids.
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new ClosePaymentResultDto(x.SaleId, x.Status, x.GrandTotal, x.PaidTotal, x.Remaining, x.ChangeGiven, x.Revision, x.PaymentIds)));
        }).RequireCapability("payment.collect");

        // Masayı fiilen "ödeme bekliyor" durumuna sokar (masa PAY rozeti).
        restoran.MapPost("/{saleId:guid}/request-bill", async (Guid saleId, RequestBillService svc, CancellationToken ct) =>
        {
            // Success has no body (204); a failure goes through ResultProblemMapper.ToProblem.
            var r = await svc.ExecuteAsync(saleId, ct);
            return r.IsSuccess ? Microsoft.AspNetCore.Http.Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
        }).RequireCapability("sale.request_bill");

        // Masa taşı: capability sale.move (move-items ile paylaşır).
        restoran.MapPost("/{saleId:guid}/move", async (Guid saleId, MoveSaleRequest req, MoveSaleToTableService svc, CancellationToken ct) =>
        {
            // Moves the whole sale to TargetTableId; this route and move-items share the sale.move
            // capability.
            var r = await svc.ExecuteAsync(saleId, req.TargetTableId, ct, req.RequestId);
            return r.IsSuccess ? Microsoft.AspNetCore.Http.Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
        }).RequireCapability("sale.move");

        restoran.MapPost("/{saleId:guid}/move-items", async (Guid saleId, MoveSaleItemsRequest req, MoveSaleItemsService svc, CancellationToken ct) =>
        {
            // A missing Items array becomes an empty list; each line keeps only the sale item id
            // and the quantity to move.
            var lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(req.Items ?? Array.Empty<MoveSaleItemLineRequest>(), i => new MoveSaleItemLine(i.SaleItemId, i.Quantity)));
            // TargetTableId and TargetSaleId are both forwarded; the service decides which target
            // applies.
            var r = await svc.ExecuteAsync(saleId, req.TargetTableId, req.TargetSaleId, lines, req.RequestId, ct);
            // SourceClosed and TargetCreated tell the client whether the move emptied the source
            // sale or opened a new target sale.
            return ResultProblemMapper.Match(r, x => Microsoft.AspNetCore.Http.Results.Ok(new MoveSaleItemsResponse(x.SourceSaleId, x.TargetSaleId, x.TargetTableId, x.SourceClosed, x.TargetCreated)));
        }).RequireCapability("sale.move");

        // Merges the body's SourceSaleId into the sale named in the route, which is passed first
        // to the service.
        restoran.MapPost("/{saleId:guid}/merge", async (Guid saleId, MergeSalesRequest req, MergeSalesService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(saleId, req.SourceSaleId, ct, req.RequestId);
            return r.IsSuccess ? Microsoft.AspNetCore.Http.Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
        }).RequireCapability("sale.merge");

        // Needs authorization and a valid licence but no module, so routes here answer under
        // either module unless they add RequireModule. The history route rejects with 400 a
        // non-UTC Kind on either bound, fromUtc not strictly before toUtc, a negative amount or
        // offset, or search over 200 characters. It returns fixed pages of 50 for the session
        // branch, with offset defaulting to 0.
        var salesGroup = app.MapGroup("/api/v1/sales").RequireAuthorization().RequireValidLicense();

        // Satış geçmişi: UTC tarih aralığı, isteğe bağlı arama (en fazla 200 karakter) ve tutar; oturum şubesi için 50'şer satırlık sayfa.
        salesGroup.MapGet("/history", (DateTime fromUtc, DateTime toUtc, string? search, decimal? amount, int? offset, IPosSession session, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleHistoryRepository repo, CancellationToken ct) =>
            fromUtc.Kind != DateTimeKind.Utc || toUtc.Kind != DateTimeKind.Utc || fromUtc >= toUtc || (amount is < 0) || (offset is < 0) || search?.Length > 200
                ? Task.FromResult<Microsoft.AspNetCore.Http.IResult>(Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "Geçerli tarih aralığı ve arama bilgisi girin." }))
                : ReadScope.ReadAsync(uow, c => repo.SearchAsync(session.BranchId, fromUtc, toUtc, search, amount, offset ?? 0, 50, c), ct))
            .RequireCapability("table.read");

        // At route level this needs only table.read; the reason fields, stock disposition,
        // approval token and DiscardWithoutVoidRecord flag are all left to VoidSaleItemService.
        restoran.MapPost("/{saleId:guid}/items/{saleItemId:guid}/void", async (Guid saleId, Guid saleItemId, VoidSaleItemRequest req, VoidSaleItemService svc, CancellationToken ct) =>
        {
            // The quantity to void comes from the body; RequestId is forwarded for the service's
            // idempotency handling.
            var r = await svc.ExecuteAsync(saleId, saleItemId, req.Quantity, req.Reason, ct, req.RequestId, req.ReasonCode, req.ReasonText, req.StockDisposition, req.ApprovalToken, req.DiscardWithoutVoidRecord);
            // Returns the sale id with its status after the void, so the client can refresh the
            // table state.
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new SaleAdjustmentResponse(x.SaleId, x.SaleStatus)));
        }).RequireCapability("table.read");

        // İkram (Comp): kalem ödenmez.
        restoran.MapPost("/{saleId:guid}/items/{saleItemId:guid}/complimentary", async (Guid saleId, Guid saleItemId, CompSaleItemRequest req, CompSaleItemService svc, CancellationToken ct) =>
        {
            // Comp takes no quantity; it applies to the whole item, along with the reason fields
            // and optional approval token.
            var r = await svc.ExecuteAsync(saleId, saleItemId, req.Reason, ct, req.RequestId, req.ReasonCode, req.ReasonText, req.ApprovalToken);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new SaleAdjustmentResponse(x.SaleId, x.SaleStatus)));
        }).RequireCapability("table.read");

        // Manuel indirim uygula/kaldır — kurallar `ManualSaleDiscountService`'tedir.
        restoran.MapPost("/{saleId:guid}/discount", async (Guid saleId, ApplyManualDiscountRequest req, ManualSaleDiscountService svc, CancellationToken ct) =>
        {
            // Mode, Value, an optional SaleItemId and Reason are packed into ManualDiscountInput;
            // the service result is returned as is through the Ok method group.
            var r = await svc.ApplyAsync(saleId, new ManualDiscountInput(req.Mode, req.Value, req.SaleItemId, req.Reason), req.RequestId, req.ApprovalToken, ct);
            return r.Match(Microsoft.AspNetCore.Http.Results.Ok);
        }).RequireCapability("table.read");

        // The discount id route segment is optional, and the nullable body may be absent, in which
        // case RequestId and ApprovalToken reach the service as null.
        restoran.MapDelete("/{saleId:guid}/discount/{discountId:guid?}", async (Guid saleId, Guid? discountId, [FromBody] RemoveManualDiscountRequest? req, ManualSaleDiscountService svc, CancellationToken ct) =>
        {
            // A null discountId is forwarded unchanged; what removal means without an id is
            // decided by RemoveAsync.
            var r = await svc.RemoveAsync(saleId, discountId, req?.RequestId, req?.ApprovalToken, ct);
            return r.Match(Microsoft.AspNetCore.Http.Results.Ok);
        }).RequireCapability("table.read");

        // Servis ücreti/kuver muafiyeti ve geri açılması (`table.read`).
        restoran.MapPost("/{saleId:guid}/service-charge-waiver", async (Guid saleId, ServiceChargeWaiverRequest req, ServiceChargeWaiverService svc, CancellationToken ct) =>
        {
            // The two waive flags are independent booleans, so one call can waive the service
            // charge, the cover or both; GrandTotal in the response shows the recalculated total.
            var r = await svc.WaiveAsync(saleId, req.WaiveServiceCharge, req.WaiveCover, req.Reason, req.RequestId, req.ApprovalToken, ct);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new ServiceChargeWaiverResponse(x.SaleId, x.ServiceChargeWaived, x.CoverWaived, x.GrandTotal)));
        }).RequireCapability("table.read");
        // Same optional-body pattern as discount removal; RestoreAsync receives null RequestId and
        // ApprovalToken when no body is sent.
        restoran.MapDelete("/{saleId:guid}/service-charge-waiver", async (Guid saleId, [FromBody] ServiceChargeRestoreRequest? req, ServiceChargeWaiverService svc, CancellationToken ct) =>
        {
            var r = await svc.RestoreAsync(saleId, req?.RequestId, req?.ApprovalToken, ct);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new ServiceChargeWaiverResponse(x.SaleId, x.ServiceChargeWaived, x.CoverWaived, x.GrandTotal)));
        }).RequireCapability("table.read");

        // Satış iptali (RequestId-idempotent: sonra aynı RequestId kayıtlı sonucu döner; SaleItem void'leri zaten RequestId'li).
        restoran.MapPost("/{saleId:guid}/void", async (Guid saleId, VoidSaleRequest req, VoidSaleService svc, CancellationToken ct) =>
        {
            // Voids the whole sale; StockDisposition is passed last and, with the reason fields,
            // decides how the service records the void.
            var r = await svc.ExecuteAsync(saleId, req.Reason, ct, req.RequestId, req.ReasonCode, req.ReasonText, req.ApprovalToken, req.StockDisposition);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new SaleAdjustmentResponse(x.SaleId, x.SaleStatus)));
        }).RequireCapability("table.read");

        // Satışın düzeltme kayıtları (iptal/ikram/fire).
        restoran.MapGet("/{saleId:guid}/adjustments", async (Guid saleId, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleItemAdjustmentRepository repo, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // Visibility is checked in its own short transaction before the read scope opens, so a
            // hidden sale never reaches the adjustment query.
            if (await BranchHiddenAsync(uow, sales, saleId, user, session, ct).ConfigureAwait(false)) return Microsoft.AspNetCore.Http.Results.NotFound();
            return await ReadScope.ReadAsync<List<SaleAdjustmentResponseItem>>(uow, async c =>
            {
                // Rows come from ListBySaleAsync; the projection keeps actor and approver names
                // with the kitchen stage and stock disposition.
                var rows = await repo.ListBySaleAsync(saleId, c);
                return rows.Select(x => new SaleAdjustmentResponseItem(x.Kind, x.ProductName, x.Quantity, x.Amount, x.ReasonCode, x.ReasonName, x.ReasonText, x.KitchenStage, x.StockDisposition, x.ActorName, x.ApprovedByName, x.CreatedAtUtc)).ToList();
            }, ct).ConfigureAwait(false);
        }).RequireCapability("table.read");

        // Masaya bağlı açık satışlar; filtreleme repository'dedir.
        salesGroup.MapGet("/open-tables", (IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository repo, CancellationToken ct) =>
            ReadScope.ReadAsync(uow, c => repo.ListOpenWithTableAsync(c), ct))
            .RequireModule(Application.Abstractions.LicenseModule.Restoran)
            .RequireCapability("table.read");

        // ReadOptionalAsync fits a table with no open sale; the lookup is by table id only.
        salesGroup.MapGet("/table/{tableId:guid}/open", (Guid tableId, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository repo, CancellationToken ct) =>
            ReadScope.ReadOptionalAsync(uow, c => repo.FindOpenByTableAsync(tableId, c), ct))
            .RequireModule(Application.Abstractions.LicenseModule.Restoran)
            .RequireCapability("table.read");

        // Masa başına toplu özet (bkz. ISaleRepository.ListOpenTableSummariesAsync).
        salesGroup.MapGet("/table-summaries", (IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository repo, CancellationToken ct) =>
            ReadScope.ReadAsync(uow, c => repo.ListOpenTableSummariesAsync(c), ct))
            .RequireModule(Application.Abstractions.LicenseModule.Restoran)
            .RequireCapability("table.read");

        // A missing sale and a sale hidden by BranchVisible both come out of the lambda as the
        // same null, so the two cases look the same to the caller.
        salesGroup.MapGet("/by-number/{number}", (string number, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository repo, ICurrentUser user, IPosSession session, CancellationToken ct) =>
            ReadScope.ReadOrNotFoundAsync<Pellenex.Domain.Sales.Sale?>(
                uow,
                async c =>
                {
                    var sale = await repo.GetByNumberAsync(number, c);
                    // Visibility runs before stripping; WithoutOrderContact clears the contact
                    // fields on the object the repository returned.
                    return WithoutOrderContact(BranchVisible(sale, user, session));
                },
                ct))
            .RequireCapability("table.read");

        salesGroup.MapGet("/by-number/{number}/refundable", async (string number, GetRefundableSaleService svc, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // The visibility check runs in its own ReadCommitted transaction, which the finally
            // block always rolls back. Nothing is written, and the transaction is closed even if
            // the lookup throws, before the service runs.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            bool hidden;
            try
            {
                var sale = await sales.GetByNumberAsync(number, ct).ConfigureAwait(false);
                // Hidden only when the sale exists and BranchVisible rejects it; a number with no
                // sale is not hidden here, so the service produces its own failure for it.
                hidden = sale is not null && BranchVisible(sale, user, session) is null;
            }
            finally { await uow.RollbackAsync(ct).ConfigureAwait(false); }
            if (hidden) return Microsoft.AspNetCore.Http.Results.NotFound();
            // Remaining quantities per line and the original payments come from the service; the
            // mapping below only reshapes them into response records.
            var r = await svc.ExecuteAsync(number, ct);
            return r.Match(x => Microsoft.AspNetCore.Http.Results.Ok(new Pellenex.Api.Contracts.Dto.RefundableSaleResponse(x.Id, x.Number, x.Status, x.GrandTotal, x.IssuedAtUtc,
                x.Items.Select(i => new RefundableSaleItemResponse(i.SaleItemId, i.ProductName, i.UnitPrice, i.Quantity, i.RemainingQuantity, i.LineTotal)).ToList(),
                x.Payments.Select(p => new RefundableSalePaymentResponse(p.Method, p.Amount)).ToList())));
        }).RequireCapability("table.read");

        // İade kaydı: refund.create yetkisi gerekir.
        salesGroup.MapPost("/{saleId:guid}/refunds", async (Guid saleId, CreateRefundRequest req, CreateRefundService svc, CancellationToken ct) =>
        {
            // Refund lines, reason and RefundMethod are forwarded; the route needs refund.create,
            // unlike the table.read reads around it.
            var r = await svc.ExecuteAsync(saleId, req.Lines.ToDtoList(), req.Reason, ct, req.RequestId, req.RefundMethod);
            return r.Match(refundId => Microsoft.AspNetCore.Http.Results.Ok(new RefundResponse(refundId)));
        }).RequireCapability("refund.create");

        // Same flow as by-number: load by id, apply BranchVisible, then strip the order contact
        // fields.
        salesGroup.MapGet("/{saleId:guid}", (Guid saleId, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository repo, ICurrentUser user, IPosSession session, CancellationToken ct) =>
            ReadScope.ReadOrNotFoundAsync<Pellenex.Domain.Sales.Sale?>(
                uow,
                async c =>
                {
                    var sale = await repo.GetByIdAsync(saleId, c);
                    return WithoutOrderContact(BranchVisible(sale, user, session));
                },
                ct))
            .RequireCapability("table.read");

        salesGroup.MapGet("/{saleId:guid}/items", (Guid saleId, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleItemRepository repo, Application.Abstractions.Repositories.ISaleItemModifierRepository modifierRepo, Application.Abstractions.Repositories.IKitchenTicketRepository kitchenTickets, Application.Abstractions.Repositories.IKitchenTicketItemRepository kitchenItems, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
            ReadScope.ReadOrNotFoundAsync(
                uow,
                async c =>
                {
                    var sale = await sales.GetByIdAsync(saleId, c).ConfigureAwait(false);
                    // Only a sale that exists but belongs to a hidden branch returns null here; an
                    // unknown id goes on to the item query with that id.
                    if (sale is not null && BranchVisible(sale, user, session) is null)
                        return null;
                    // Deleted rows are not filtered in this handler; IsDeleted is copied into each
                    // DTO.
                    var items = await repo.ListBySaleAsync(saleId, c).ConfigureAwait(false);
                    // Modifier yalnız modifierli kalemlerde olabilir (bkz. SaleItem.ModifierSignature): hiçbir kalemde modifier yoksa
                    // modifier tablosu okunmaz.
                    IReadOnlyDictionary<Guid, IReadOnlyList<SaleLineModifier>> modifiers = items.All(i => i.ModifierSignature is null)
                        ? new Dictionary<Guid, IReadOnlyList<SaleLineModifier>>()
                        : SaleLineModifier.BySaleItem(await modifierRepo.ListBySaleAsync(saleId, c).ConfigureAwait(false));
                    // Kalem başına mutfak durumu; mutfak fişine girmemiş kalem "NotSent".
                    var kitchenStatus = new Dictionary<Guid, string>();
                    // ListByTicketAsync is called once per ticket. Because the indexer overwrites,
                    // an item on several tickets shows the status from the last ticket in list
                    // order. For example, Ready on ticket A and then Pending on ticket B gives
                    // "Pending".
                    var tickets = await kitchenTickets.ListBySaleAsync(saleId, c).ConfigureAwait(false);
                    foreach (var t in tickets)
                        foreach (var ki in await kitchenItems.ListByTicketAsync(t.Id, c).ConfigureAwait(false))
                            kitchenStatus[ki.SaleItemId] = ki.Status.ToString();
                    // Defaults per item: an empty modifier list when none are stored, "NotSent"
                    // with no kitchen record, and "Sent" when PrepState is null.
                    // SystemProducts.KindOf marks system products by product id.
                    return items.Select(i => new SaleItemReadDto(i.Id, i.TenantId, i.SaleId, i.ProductId, i.BarcodeUsed, i.ProductNameSnapshot, i.UnitId, i.TaxId,
                        i.Quantity, i.UnitPrice, i.LineDiscount, i.TaxRate, i.TaxAmount, i.TaxInclusive, i.LineTotal, i.LineNumber, i.Note,
                        i.IsComplimentary, i.BaseUnitPrice, i.ModifierSignature,
                        modifiers.TryGetValue(i.Id, out var all) ? all.Select(ToDto).ToList() : System.Linq.Enumerable.Empty<SaleLineModifierDto>().ToList(),
                        i.CreatedAtUtc, i.UpdatedAtUtc, i.RowVersion, i.IsDeleted,
                        kitchenStatus.TryGetValue(i.Id, out var st) ? st : "NotSent", i.SeatNo, i.PrepState ?? "Sent", i.CourseNo, SystemProducts.KindOf(i.ProductId))).ToList();
                },
                ct))
            .RequireCapability("table.read");

        // Satış anlık görüntüsü: satırlar, mutfak fişleri ve bekleyen kalem sayısı.
        restoran.MapGet("/{saleId:guid}/snapshot", async (Guid saleId, GetSaleSnapshotService svc, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // The branch check runs before the snapshot service, so the service is never called
            // for a hidden sale.
            if (await BranchHiddenAsync(uow, sales, saleId, user, session, ct).ConfigureAwait(false)) return Microsoft.AspNetCore.Http.Results.NotFound();
            var r = await svc.ExecuteAsync(saleId, ct);
            // Remaining is clamped at zero. For example, grand total 100 and paid 120 gives 0, not
            // -20, and the excess is reported separately through ChangeGiven.
            return r.Match(s => Microsoft.AspNetCore.Http.Results.Ok(new SaleSnapshotDto(
                s.Sale.Id, s.Sale.Status.ToString(), s.Sale.GrandTotal, s.Sale.PaidTotal, Math.Max(0m, s.Sale.GrandTotal - s.Sale.PaidTotal), s.Sale.ChangeGiven, s.Sale.RowVersion,
                s.Lines.Select(x => new SaleSnapshotLineDto(x.Id, x.ProductName, x.Quantity, x.UnitPrice, x.LineTotal, x.TaxRate, x.TaxAmount, x.Note, x.IsComplimentary, x.IsVoided,
                    (x.Modifiers ?? System.Array.Empty<SaleLineModifier>()).Select(ToDto).ToList(), x.BaseUnitPrice, x.SeatNo, x.PrepState, x.CourseNo, x.SystemKind)).ToList(),
                s.KitchenTickets.Select(x => new SaleSnapshotKitchenTicketDto(x.Id, x.Number, x.Station, x.Status, x.CourseNo)).ToList(), s.HeldCount)));
        }).RequireCapability("table.read");

        // Reçete düşüm özeti: StockConsumption'ı rapor şekline indirger; KDV/iskonto/iade içermez.
        salesGroup.MapGet("/{saleId:guid}/consumption", async (Guid saleId, GetSaleConsumptionService svc, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // Uses the Management authorization policy instead of a capability, but still applies
            // the branch check first.
            if (await BranchHiddenAsync(uow, sales, saleId, user, session, ct).ConfigureAwait(false)) return Microsoft.AspNetCore.Http.Results.NotFound();
            var r = await svc.ExecuteAsync(saleId, ct);
            return r.Match(Microsoft.AspNetCore.Http.Results.Ok);
        }).RequireAuthorization("Management");

        // Fiş okuma.
        salesGroup.MapGet("/{saleId:guid}/receipt", async (Guid saleId, GetSaleReceiptService svc, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // The receipt model is returned as produced by GetSaleReceiptService.
            if (await BranchHiddenAsync(uow, sales, saleId, user, session, ct).ConfigureAwait(false)) return Microsoft.AspNetCore.Http.Results.NotFound();
            var r = await svc.ExecuteAsync(saleId, ct);
            return r.Match(Microsoft.AspNetCore.Http.Results.Ok);
        }).RequireCapability("table.read");

        // Fiş yazdırma: ESC/POS baytları base64 olarak döner (varsayılan satır genişliği 42).
        salesGroup.MapGet("/{saleId:guid}/receipt/escpos", async (Guid saleId, int? width, BuildSaleReceiptBytesService svc, IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, ICurrentUser user, IPosSession session, CancellationToken ct) =>
        {
            // Needs printer.reprint; the branch check runs before any receipt bytes are built.
            if (await BranchHiddenAsync(uow, sales, saleId, user, session, ct).ConfigureAwait(false)) return Microsoft.AspNetCore.Http.Results.NotFound();
            // A missing width becomes 42. The raw ESC/POS bytes are base64-encoded into a single
            // JSON field, so the client decodes them before sending them to the printer.
            var r = await svc.ExecuteAsync(saleId, width ?? 42, ct);
            return r.Match(bytes => Microsoft.AspNetCore.Http.Results.Ok(new { base64 = System.Convert.ToBase64String(bytes) }));
        }).RequireCapability("printer.reprint");

        // Satış belgelerini düzenler (bkz. IssueSaleDocumentsService).
        salesGroup.MapPost("/{saleId:guid}/issue-documents", async (Guid saleId, IssueSaleDocumentsService svc, CancellationToken ct) =>
        {
            // Gated by payment.collect, the same capability as closing a sale with payment; the
            // service result is returned unchanged.
            var r = await svc.ExecuteAsync(saleId, ct);
            return r.Match(Microsoft.AspNetCore.Http.Results.Ok);
        }).RequireCapability("payment.collect");
        // Returning the builder lets startup code chain further mappings.
        return app;
    }

    /// Başka şubenin satışını yalnız `report.read` yetkili rol görebilir; değilse `null`
    /// (çağıran NotFound) — by-number/receipt/snapshot yüzeyleri bunu kullanır.
    private static Domain.Sales.Sale? BranchVisible(Domain.Sales.Sale? sale, ICurrentUser user, IPosSession session)
        => sale is not null && sale.BranchId != session.BranchId
           && (user.Role is not { } role || !Application.Security.Capabilities.Has(role, "report.read"))
               ? null
               : sale;

    // Satışı kısa bir okuma işleminde bulur; varsa ve bu kullanıcıya görünmüyorsa true.
    private static async Task<bool> BranchHiddenAsync(IUnitOfWork uow, Application.Abstractions.Repositories.ISaleRepository sales, Guid saleId, ICurrentUser user, IPosSession session, CancellationToken ct)
    {
        // BranchVisible returns null only for a non-null sale whose BranchId differs from the
        // session's when the user has no role or the role lacks report.read. Same-branch sales and
        // null sales pass through unchanged.
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // True only when the sale exists and is hidden; a missing sale returns false, so callers
        // go on and let their service report it.
        try { var s = await sales.GetByIdAsync(saleId, ct).ConfigureAwait(false); return s is not null && BranchVisible(s, user, session) is null; }
        finally { await uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// Yanıttan müşteri telefonu ile teslimat adresi/notu çıkarılır.
    private static Domain.Sales.Sale? WithoutOrderContact(Domain.Sales.Sale? sale)
    {
        // The three contact fields are set to null on the object passed in; a null sale is
        // returned as null.
        if (sale is not null) { sale.CustomerPhone = null; sale.DeliveryAddress = null; sale.DeliveryNote = null; }
        return sale;
    }

    // Satır modifier seçimini DTO'ya çevirir.
    private static SaleLineModifierDto ToDto(SaleLineModifier m)
        => new(m.GroupId, m.OptionId, m.GroupName, m.OptionName, m.PriceDelta, m.IsPortion);
}
