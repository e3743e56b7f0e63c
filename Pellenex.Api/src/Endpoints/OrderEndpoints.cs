/*
 * Registers the sales-order HTTP routes under one route group, covering order creation, status
 * changes, courier assignment and settlement, courier summaries, and open-queue and detail
 * queries. Each handler binds its request, calls SaleOrderService or CourierAccountService, and
 * turns the result into a response record through Match. Queue and detail rows pass through
 * ToQueueItem and ToDetail, which mask the customer phone and clamp the outstanding balance at
 * zero.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;

namespace Pellenex.Api.Endpoints;

public static class OrderEndpoints
{
    public static IEndpointRouteBuilder MapOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits this path, authentication and the Pos license module check,
        // and then adds its own capability requirement.
        var group = app.MapGroup("/api/v1/sales/orders")
            .RequireAuthorization()
            .RequireModule(Application.Abstractions.LicenseModule.Pos);

        group.MapPost("", async (CreateOrderRequest req, SaleOrderService svc, CancellationToken ct) =>
        {
            // The order spec is validated before the service is touched, so an invalid service
            // type, timing or customer combination returns a problem response without creating
            // anything.
            var spec = SaleOrderSpec.Create(
                req.ServiceType, req.PaymentTiming, req.PromisedReadyAtUtc,
                req.CustomerId, req.CustomerName, req.CustomerPhone, req.DeliveryAddress, req.DeliveryNote);
            if (spec.IsFailure) return spec.Error.ToProblem();

            // A missing Lines array is replaced with an empty one so ToDtoList always receives a
            // sequence.
            var result = await svc.CreateAsync(spec.Value, (req.Lines ?? Array.Empty<CartLineRequest>()).ToDtoList(),
                req.Station, req.Note, req.RequestId, req.MenuHash, req.Hold, ct);

            // The kitchen tickets are copied into summary records next to the single
            // KitchenTicketId, so clients get both the primary ticket and the full list.
            return result.Match(r => Results.Ok(new CreateOrderResponse(r.SaleId, r.OrderNo, r.Number, r.ServiceType,
                r.FulfillmentStatus, r.PaymentTiming, r.GrandTotal, r.KitchenTicketId,
                r.KitchenTickets.Select(x => new KitchenTicketSummaryResponse(x.Id, x.Number, x.Station, x.StationName,
                    x.ItemCount, x.PrintStatus)).ToList(), r.Held)));
        }).RequireCapability("sale.append");

        group.MapPost("/{saleId:guid}/status", async (Guid saleId, UpdateOrderStatusRequest req,
            SaleOrderService svc, CancellationToken ct) =>
        {
            // The cancellation token sits in fourth position and the optional reason, approval,
            // stock and courier values follow it positionally, so their order must match the
            // service signature.
            var result = await svc.UpdateStatusAsync(saleId, req.Status, req.RequestId, ct,
                req.Reason, req.ReasonCode, req.ReasonText, req.ApprovalToken, req.StockDisposition, req.CourierId);
            return result.Match(r => Results.Ok(new UpdateOrderStatusResponse(
                r.SaleId,
                r.FulfillmentStatus,
                r.SaleStatus.ToString(),
                r.AllItemsServed,
                r.Warnings)));
        }).RequireCapability("sale.append");

        // Siparişe kurye atama.
        group.MapPost("/{saleId:guid}/courier", async (Guid saleId, AssignCourierRequest req,
            SaleOrderService svc, CancellationToken ct) =>
        {
            var result = await svc.AssignCourierAsync(saleId, req.CourierId, ct);
            // The courier assignment reuses the status-update response shape, so clients can treat
            // both calls the same way.
            return result.Match(r => Results.Ok(new UpdateOrderStatusResponse(
                r.SaleId, r.FulfillmentStatus, r.SaleStatus.ToString(), r.AllItemsServed, r.Warnings)));
        }).RequireCapability("sale.append");

        // Kurye hesap özeti (takvim günü).
        group.MapGet("/courier-summary", async (string? date, string? tz,
            CourierAccountService svc, CancellationToken ct) =>
        {
            // When date is absent or blank, a null day goes to the service. Only a non-blank value
            // that DateOnly.TryParse rejects produces a 400.
            DateOnly? day = null;
            if (!string.IsNullOrWhiteSpace(date))
            {
                if (!DateOnly.TryParse(date, out var parsed))
                    return Results.Problem($"Geçersiz tarih: {date}", statusCode: 400, title: "Validation failed");
                day = parsed;
            }

            var result = await svc.GetSummaryAsync(day, tz, ct);
            // The business date is serialized as yyyy-MM-dd, and each courier row carries its
            // nested order lines.
            return result.Match(s => Results.Ok(new CourierAccountSummaryResponse(
                s.BusinessDate.ToString("yyyy-MM-dd"), s.StartUtc, s.EndUtc, s.PaymentBlockedByFiscal,
                s.Couriers.Select(c => new CourierAccountRowResponse(
                    c.CourierId, c.CourierName, c.IsActive, c.InTransitCount, c.DeliveredCount, c.ToCollectTotal,
                    c.AverageDeliveryMinutes,
                    c.Orders.Select(o => new CourierOrderLineResponse(
                        o.SaleId, o.OrderNo, o.Number, o.CustomerName, o.DeliveryAddress,
                        o.GrandTotal, o.PaidTotal, o.Remaining, o.FulfillmentStatus, o.PaymentTiming,
                        o.DispatchedAtUtc, o.DeliveredAtUtc)).ToList())).ToList())));
        }).RequireCapability("payment.collect");

        // Kuryenin siparişlerinin tahsilatını topluca teslim al.
        group.MapPost("/courier-settle", async (CourierSettleRequest req,
            CourierAccountService svc, CancellationToken ct) =>
        {
            // Enum.TryParse also accepts numeric text such as "99", which parses to an undefined
            // value, so IsDefined is needed to reject it. A null Method fails TryParse and returns
            // 400.
            if (!Enum.TryParse<PaymentMethod>(req.Method, ignoreCase: true, out var method)
                || !Enum.IsDefined(method))
                return Results.Problem($"Geçersiz ödeme tipi: {req.Method}", statusCode: 400, title: "Validation failed");

            // A null SaleIds list becomes empty, so the service receives a sequence and reports
            // its own success and failure counts.
            var result = await svc.SettleAsync(req.CourierId, req.SaleIds ?? Array.Empty<Guid>(), method, req.PaymentMethodId, ct);
            return result.Match(r => Results.Ok(new CourierSettleResponse(
                r.SuccessCount, r.FailureCount,
                r.Items.Select(i => new CourierSettleItemResponse(
                    i.SaleId, i.OrderNo, i.Success, i.Collected, i.Message)).ToList())));
        }).RequireCapability("payment.collect");

        group.MapGet("/open", async (SaleOrderService svc, CancellationToken ct) =>
        {
            var result = await svc.ListOpenAsync(ct);
            // Every open row is projected with ToQueueItem, so the queue only ever exposes masked
            // phones.
            return result.Match(rows => Results.Ok(rows.Select(ToQueueItem).ToList()));
        }).RequireCapability("table.read");

        // Tek sipariş detay. Tam telefon yalnızca tahsilat yetkisi olana döner.
        group.MapGet("/{saleId:guid}", async (Guid saleId, SaleOrderService svc, ICurrentUser user, CancellationToken ct) =>
        {
            var result = await svc.GetAsync(saleId, ct);
            // The full phone is shown only when the user has a role that holds payment.collect.
            // Without a role, canManage is false.
            var canManage = user.Role is { } r && Application.Security.Capabilities.Has(r, "payment.collect");
            return result.Match(row => Results.Ok(ToDetail(row, canManage)));
        }).RequireCapability("table.read");

        return app;
    }

    /// <summary>
    /// Remaining is never negative: with a GrandTotal of 100 and a PaidTotal of 120, it is Max(0,
    /// -20) = 0. Null service and fulfillment strings become empty strings.
    /// </summary>
    private static OrderQueueItemDto ToQueueItem(Pellenex.Application.Abstractions.Repositories.OrderQueueRow r) =>
        new(r.SaleId, r.OrderNo, r.ServiceType ?? string.Empty, r.FulfillmentStatus ?? string.Empty, r.PaymentTiming,
            r.PromisedReadyAtUtc, r.CreatedAtUtc, r.CustomerName, SaleOrderLabels.MaskPhone(r.CustomerPhone), r.DeliveryAddress,
            r.GrandTotal, r.PaidTotal, Math.Max(0m, r.GrandTotal - r.PaidTotal), r.SaleStatus, r.AllItemsServed, r.HeldItemCount,
            r.CourierId, r.CourierName, r.DispatchedAtUtc, r.DeliveredAtUtc, r.ExternalSource);

    /// <summary>
    /// The masked phone is always included, while the raw phone is filled in only when fullPhone is
    /// true and is otherwise null.
    /// </summary>
    private static OrderDetailDto ToDetail(Pellenex.Application.Abstractions.Repositories.OrderQueueRow r, bool fullPhone) =>
        new(r.SaleId, r.Number, r.OrderNo, r.ServiceType ?? string.Empty, r.FulfillmentStatus ?? string.Empty,
            r.PaymentTiming, r.PromisedReadyAtUtc, r.CreatedAtUtc, r.FulfillmentUpdatedAtUtc, r.CustomerId, r.CustomerName,
            fullPhone ? r.CustomerPhone : null, SaleOrderLabels.MaskPhone(r.CustomerPhone), r.DeliveryAddress, r.DeliveryNote,
            r.Note, r.GrandTotal, r.PaidTotal, Math.Max(0m, r.GrandTotal - r.PaidTotal), r.SaleStatus, r.AllItemsServed,
            r.HeldItemCount, r.CourierId, r.CourierName, r.DispatchedAtUtc, r.DeliveredAtUtc);
}
