/*
 * Maps the versioned fiscal HTTP API onto application services: device sync and agent-key
 * approval, terminal mode, tax-rate and category section maps, checkout and sale-close
 * preparation, and the lifecycle of fiscal transactions (complete, redeliver, cancel, resolve,
 * query), plus the cloud TSM settings. Each handler binds its request, calls one service and turns
 * the returned result into a response DTO through Match and the private ToResponse overloads. The
 * three prepare endpoints then call SubmitTsmAsync, which pushes the prepared transaction to TSM
 * only when the chosen channel is "Tsm". Access is layered: the group demands an authenticated
 * user, and each route adds a capability, a license module or the Management policy.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Application.Services.Sales;
using Pellenex.Fiscal.Contracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Api.Endpoints;

/// <summary>Fiskal operasyon uçları.</summary>
public static class FiscalEndpoints
{
    /// <summary>
    /// Registers every route on one group and returns the same builder, so the call can be chained
    /// during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapFiscalEndpoints(this IEndpointRouteBuilder app)
    {
        // Group-level authorization applies to all routes below. The per-route RequireCapability,
        // RequireModule and RequireAuthorization("Management") calls add to it and do not replace
        // it.
        var group = app.MapGroup("/api/v1/fiscal").RequireAuthorization();

        group.MapPost("/devices/sync", async ([FromBody] FiscalDeviceInfo req,
                SyncFiscalDeviceService svc,
                CancellationToken ct) =>
            {
                var r = await svc.ExecuteAsync(req, ct);
                // Only the success branch is given to Match. What a failed result turns into is
                // decided inside Match, not in this handler.
                return r.Match(s => Results.Ok(ToResponse(s)));
            })
            .RequireCapability("sale.checkout");

        group.MapPost("/devices/agent-key/approve", async (FiscalApproveAgentKeyRequest req,
                ApproveFiscalAgentKeyService svc,
                CancellationToken ct) =>
            {
                // Only the fingerprint from the request body reaches the service; the other fields
                // of the request are not read here.
                var r = await svc.ExecuteAsync(req.Fingerprint, ct);
                return r.Match(s => Results.Ok(ToResponse(s)));
            })
            .RequireAuthorization("Management");

        group.MapGet("/devices/current", async (FiscalSettingsService svc, CancellationToken ct) =>
            {
                var r = await svc.GetCurrentAsync(ct);
                return r.Match(s => Results.Ok(ToResponse(s)));
            })
            .RequireCapability("sale.checkout");

        group.MapPut("/terminal/mode", async ([FromBody] FiscalModeRequest req,
                FiscalSettingsService svc, CancellationToken ct) =>
            {
                var r = await svc.SetModeAsync(req.Mode, ct);
                return r.Match(s => Results.Ok(ToResponse(s)));
            })
            .RequireAuthorization("Management");

        group.MapPut("/products/{id:guid}/section", async (Guid id,
                [FromBody] FiscalProductSectionRequest req,
                FiscalSettingsService svc, CancellationToken ct) =>
            {
                var r = await svc.SetProductSectionAsync(id, req.SectionNo, ct);
                // On success this route answers 204 with no body, and the service's value is
                // discarded.
                return r.Match(_ => Results.NoContent());
            })
            .RequireAuthorization("Management");

        group.MapGet("/sections/coverage", async (FiscalSectionCoverageService svc,
                CancellationToken ct) =>
            {
                var r = await svc.GetAsync(ct);
                // The issue Kind enum is sent as its name string, and each issue is projected into
                // a flat response record. Counts and sample names pass through unchanged.
                return r.Match(rep => Results.Ok(new FiscalCoverageResponse(
                    rep.DeviceKnown, rep.SyncedAtUtc, rep.ResolvedCount, rep.UnresolvedCount,
                    rep.Issues.Select(i => new FiscalCoverageIssueResponse(
                        i.TaxRateBp, i.IsFixedPrice, i.Kind.ToString(), i.ProductCount, i.SampleProductNames))
                        .ToList())));
            })
            .RequireCapability("sale.checkout");

        // Bölüm eşlemeleri — okuma kasa ekranı içindir (sale.checkout); yazma yönetici kapısında (Management).
        group.MapGet("/section-maps", async (FiscalSectionMapService svc, CancellationToken ct) =>
            {
                var r = await svc.GetAsync(ct);
                return r.Match(v => Results.Ok(ToResponse(v)));
            })
            .RequireCapability("sale.checkout");

        group.MapPut("/section-maps/rates", async ([FromBody] FiscalRateMapsRequest req,
                FiscalSectionMapService svc, CancellationToken ct) =>
            {
                // Builds a tax-rate-basis-points to section map. Duplicate rates in the request
                // overwrite earlier ones, so [{1800,3},{1800,5}] becomes {1800:5}. A null
                // SectionNo is kept as a null value, and a null Rates list sends an empty map.
                var map = new Dictionary<int, int?>();
                foreach (var i in req.Rates ?? Array.Empty<FiscalRateMapItem>())
                {
                    map[i.TaxRateBp] = i.SectionNo;
                }
                var r = await svc.SetRatesAsync(map, ct);
                return r.Match(v => Results.Ok(ToResponse(v)));
            })
            .RequireAuthorization("Management");

        group.MapPost("/section-maps/categories/{id:guid}",
                async (Guid id, [FromBody] FiscalCategoryMapRequest req,
                    FiscalSectionMapService svc, CancellationToken ct) =>
                {
                    // Upserts one category mapping. The category id comes from the route, and the
                    // tax rate and section come from the body.
                    var r = await svc.UpsertCategoryAsync(id, req.TaxRateBp, req.SectionNo, ct);
                    return r.Match(v => Results.Ok(ToResponse(v)));
                })
            .RequireAuthorization("Management");

        group.MapDelete("/section-maps/categories/{id:guid}",
                async (Guid id, [FromQuery] int? taxRateBp,
                    FiscalSectionMapService svc, CancellationToken ct) =>
                {
                    // taxRateBp is an optional query value and is passed to the service as null
                    // when it is absent.
                    var r = await svc.DeleteCategoryAsync(id, taxRateBp, ct);
                    return r.Match(v => Results.Ok(ToResponse(v)));
                })
            .RequireAuthorization("Management");

        group.MapPost("/checkout/prepare", async ([FromBody] FiscalPrepareRequest req,
                PrepareFiscalCheckoutService svc, IServiceProvider sp, CancellationToken ct) =>
            {
                // Null line or payment arrays become empty arrays before mapping, so the service
                // always receives lists, never null. Cart discount, note, price list and retry id
                // pass through as sent.
                var result = await svc.ExecuteAsync(new FiscalCheckoutRequest(
                    SalesMappers.ToDtoList(req.Lines ?? Array.Empty<CartLineRequest>()),
                    SalesMappers.ToDtoList(req.Payments ?? Array.Empty<PaymentRequest>()),
                    req.CartDiscount, req.Note, req.PriceListId, req.RetryTransactionId), ct);
                // TSM kanalı bulutta çalışır: hazırlanan işlem TSM'e gönderilir, sonuç tamamlanır.
                await SubmitTsmAsync(result, sp, ct);
                // The response comes from the prepare result alone. SubmitTsmAsync returns
                // nothing, so its work cannot change what this line sends back.
                return result.Match(r => Results.Ok(ToResponse(r)));
            })
            .RequireModule(LicenseModule.Bridge)
            .RequireCapability("sale.checkout");

        group.MapPost("/sales/{saleId:guid}/prepare-close", async (Guid saleId,
                [FromBody] FiscalSaleClosePrepareRequest req,
                PrepareFiscalSaleCloseService svc, IServiceProvider sp, CancellationToken ct) =>
            {
                // Closing a sale prepares one fiscal transaction for the route's sale, optionally
                // limited to the given bill groups and optionally retrying an earlier transaction.
                var result = await svc.ExecuteAsync(new FiscalSaleCloseRequest(
                    saleId,
                    SalesMappers.ToDtoList(req.Payments ?? Array.Empty<PaymentRequest>()),
                    req.RetryTransactionId, req.PaymentBillGroupIds), ct);
                // Same TSM hand-off as checkout. It has no effect for other channels or when
                // preparation failed.
                await SubmitTsmAsync(result, sp, ct);
                return result.Match(r => Results.Ok(ToResponse(r)));
            })
            .RequireModule(LicenseModule.PosHardware)
            .RequireCapability("payment.collect")
            .RequireCapability("sale.checkout");

        group.MapPost("/sales/{saleId:guid}/prepare-partial", async (Guid saleId,
                [FromBody] FiscalSalePartialPrepareRequest req,
                PrepareFiscalSalePartialService svc, IServiceProvider sp, CancellationToken ct) =>
            {
                // A partial payment targets a single bill group rather than a list of them.
                var result = await svc.ExecuteAsync(new FiscalSalePartialRequest(
                    saleId,
                    SalesMappers.ToDtoList(req.Payments ?? Array.Empty<PaymentRequest>()),
                    req.BillGroupId, req.RetryTransactionId), ct);
                await SubmitTsmAsync(result, sp, ct);
                return result.Match(r => Results.Ok(ToResponse(r)));
            })
            .RequireModule(LicenseModule.PosHardware)
            .RequireCapability("payment.collect")
            .RequireCapability("sale.checkout");

        group.MapPost("/sales/{saleId:guid}/close-remaining", async (Guid saleId,
                [FromBody] FiscalCloseRemainingBody req,
                CloseRemainingFiscalService svc, CancellationToken ct) =>
            {
                // Unlike the prepare routes, this one does not call SubmitTsmAsync, and it
                // requires the Management policy instead of a checkout capability.
                var result = await svc.ExecuteAsync(new FiscalCloseRemainingRequest(
                    saleId,
                    req.Reason,
                    SalesMappers.ToDtoList(req.Payments ?? Array.Empty<PaymentRequest>())), ct);
                // This route has a response built inline rather than through a ToResponse
                // overload.
                return result.Match(r => Results.Ok(new FiscalCloseRemainingResponse(
                    r.SaleId,
                    r.Status,
                    r.GrandTotal,
                    r.PaidTotal,
                    r.AuditId)));
            })
            .RequireModule(LicenseModule.PosHardware)
            .RequireAuthorization("Management");

        group.MapPost("/transactions/{id:guid}/complete", async (Guid id, [FromBody] FiscalResult req,
                CompleteFiscalTransactionService svc, CancellationToken ct) =>
            {
                // The body is the FiscalResult reported by the agent for the route's transaction.
                var r = await svc.ExecuteFromAgentAsync(id, req, ct);
                return r.Match(c => Results.Ok(ToResponse(c)));
            })
            .RequireAnyModule(LicenseModule.Bridge, LicenseModule.PosHardware)
            .RequireCapability("sale.checkout");

        group.MapPost("/transactions/{id:guid}/redeliver", async (Guid id,
                CompleteFiscalTransactionService svc, CancellationToken ct) =>
            {
                // Redelivery takes no body; the service works from what it already stores for the
                // transaction.
                var r = await svc.RedeliverStoredAsync(id, ct);
                return r.Match(c => Results.Ok(ToResponse(c)));
            })
            .RequireAnyModule(LicenseModule.Bridge, LicenseModule.PosHardware)
            .RequireCapability("sale.checkout");

        group.MapPost("/transactions/{id:guid}/cancel", async (Guid id,
                CancelFiscalTransactionService svc, CancellationToken ct) =>
            {
                // Cancels the transaction by id alone.
                var r = await svc.ExecuteAsync(id, ct);
                return r.Match(c => Results.Ok(ToResponse(c)));
            })
            .RequireAnyModule(LicenseModule.Bridge, LicenseModule.PosHardware)
            .RequireCapability("sale.checkout");

        group.MapPost("/transactions/{id:guid}/resolve", async (Guid id,
                [FromBody] FiscalResolveRequest req,
                ResolveFiscalTransactionService svc, CancellationToken ct) =>
            {
                // Outcome must match an enum name exactly, since ignoreCase is false.
                // Enum.TryParse also accepts numeric strings, so "99" would parse; the IsDefined
                // check rejects such values unless they name a real member.
                if (!Enum.TryParse<FiscalResolveOutcome>(req.Outcome, ignoreCase: false, out var outcome)
                    || !Enum.IsDefined(outcome))
                {
                    return Results.BadRequest(new { error = "Geçersiz karar." });
                }
                // A missing payments array stays null instead of becoming an empty list, so the
                // service can tell "no payments sent" from "empty payments".
                var payments = req.Payments is null ? null : SalesMappers.ToDtoList(req.Payments);
                // Receipt number and Z number are forwarded as given; no checks are made here.
                var r = await svc.ExecuteAsync(id, outcome, req.ReceiptNo, req.ZNo, payments, ct);
                return r.Match(c => Results.Ok(ToResponse(c)));
            })
            .RequireAnyModule(LicenseModule.Bridge, LicenseModule.PosHardware)
            .RequireAuthorization("Management");

        group.MapGet("/transactions/{id:guid}", async (Guid id,
                GetFiscalTransactionService svc, CancellationToken ct) =>
            {
                var r = await svc.ExecuteAsync(id, ct);
                // Status is sent as its enum name, together with the TSM fields of the
                // transaction.
                return r.Match(v => Results.Ok(new FiscalTransactionStatusResponse(
                    v.TransactionId, v.Status.ToString(), v.SaleId, v.Message,
                    v.Channel, v.TsmStatus, v.TsmOrderName, v.TsmOrderNo)));
            })
            .RequireCapability("sale.checkout");

        // TSM (bulut adisyon) ayarları — yönetici kapısında.
        group.MapGet("/tsm/settings", async (TsmSettingsService svc, CancellationToken ct) =>
            {
                var r = await svc.GetAsync(ct);
                // The service value is serialized as is, with no response DTO in between.
                return r.Match(v => Results.Ok(v));
            })
            .RequireAuthorization("Management");
        group.MapPut("/tsm/settings", async ([FromBody] TsmSettingsSaveRequest req,
                TsmSettingsService svc, CancellationToken ct) =>
            {
                // The save request goes straight to the service, and the result is returned
                // unmapped.
                var r = await svc.SaveAsync(req, ct);
                return r.Match(v => Results.Ok(v));
            })
            .RequireAuthorization("Management");
        group.MapPost("/tsm/test", async (TsmSettingsService svc, CancellationToken ct) =>
            {
                // Runs the service's TSM test with the currently stored settings, since the route
                // takes no body.
                var r = await svc.TestAsync(ct);
                return r.Match(v => Results.Ok(v));
            })
            .RequireAuthorization("Management");

        group.MapGet("/transactions/open", async (ListOpenFiscalTransactionsService svc, CancellationToken ct) =>
            {
                var r = await svc.ExecuteAsync(ct);
                // Each open transaction is projected one-to-one into a response record, with
                // Status as its enum name; amounts are in kurus.
                return r.Match(list => Results.Ok(list.Select(t => new FiscalOpenTransactionResponse(
                    t.TransactionId, t.Status.ToString(), t.BasketId, t.TotalKurus, t.Attempts,
                    t.CreatedAtUtc, t.Error, t.SaleId, t.Basket, t.Kind, t.TargetSaleId,
                    t.Channel, t.TsmStatus, t.TsmOrderName, t.TsmOrderNo)).ToList()));
            })
            .RequireCapability("sale.checkout");

        // Returning the builder lets Program chain further Map calls.
        return app;
    }

    /// <summary>
    /// Checkout, close and partial prepare all share this response shape.
    /// </summary>
    private static FiscalPrepareResponse ToResponse(FiscalPrepareResult r) =>
        new(r.TransactionId, r.Basket, r.Channel, r.TsmOrderName, r.TsmOrderNo);

    /// <summary>
    /// TSM kanalı: sunucu hazırlanan işlemi TSM'e gönderir. Diğer kanallarda bir şey yapılmaz.
    /// </summary>
    private static async Task SubmitTsmAsync(
        Pellenex.Shared.Results.Result<FiscalPrepareResult> result, IServiceProvider sp, CancellationToken ct)
    {
        // The channel check is an exact, case-sensitive string comparison with "Tsm". Value is
        // read only after IsFailure is ruled out.
        if (result.IsFailure || result.Value.Channel != "Tsm")
        {
            return;
        }
        // GetService returns null when TsmFiscalService is not registered; in that case nothing is
        // submitted and no error is raised.
        var tsm = sp.GetService<TsmFiscalService>();
        if (tsm is not null)
        {
            // Only the transaction id is passed, so the service must load the prepared transaction
            // itself.
            await tsm.SubmitAsync(result.Value.TransactionId, ct);
        }
    }

    /// <summary>
    /// Rate maps and category maps share one item DTO. Rate entries and category entries differ
    /// only by which of TaxRateBp or CategoryId they carry.
    /// </summary>
    private static FiscalSectionMapsResponse ToResponse(FiscalSectionMapsView v) =>
        new(v.DeviceSerialNo,
            v.Rates.Select(m => new FiscalSectionMapResponse(m.Id, m.TaxRateBp, m.CategoryId, m.SectionNo)).ToList(),
            v.Categories.Select(m => new FiscalSectionMapResponse(m.Id, m.TaxRateBp, m.CategoryId, m.SectionNo)).ToList());

    /// <summary>
    /// Device status combines terminal id, fiscal mode, device details and agent key, and is used
    /// by sync, approve, current and mode.
    /// </summary>
    private static FiscalDeviceStatusResponse ToResponse(FiscalDeviceStatus s) =>
        new(s.TerminalId, s.FiscalMode, s.Device, s.AgentKey);

    /// <summary>
    /// Completion results from complete, redeliver, cancel and resolve all use this shape, with
    /// Status sent as its enum name.
    /// </summary>
    private static FiscalCompletionResponse ToResponse(FiscalCompletion c) =>
        new(c.TransactionId, c.Status.ToString(), c.SaleId, c.Message);
}
