/*
 * Maps the bill-group HTTP routes nested under a sale. Each handler passes the route's saleId,
 * plus a RequestId from the body where the request has one, to BillGroupService.
 * ResultProblemMapper.Match turns the service result into an HTTP response, and ToDto projects
 * successful views into response DTOs. The whole group requires an authenticated caller and the
 * Payment license module. The read route needs table.read and every write route needs
 * payment.collect.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Auth;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Sales.BillGroups;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Hesap grubu API'si. Okuma masa yetkisi, yazma uçları ödeme akışı yetkisi ister:
/// gruplama, grup içi ödeme, öğe atama ve sonradan dağıtma — siparişi kapatmadan.
/// </summary>
public static class BillGroupEndpoints
{
    /// <summary>
    /// Extension method that returns the same builder so registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapBillGroupEndpoints(this IEndpointRouteBuilder app)
    {
        // Hesap grupları modülü — ödeme alınamıyorsa grup API'si de kapalı.
        var g = app.MapGroup("/api/v1/sales/{saleId:guid}/bill-groups")
            .RequireAuthorization()
            .RequireModule(Application.Abstractions.LicenseModule.Payment);

        // Returns the sale's current bill-group view without changing anything.
        g.MapGet("", async (Guid saleId, BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetAsync(saleId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("table.read");

        // Mode, Count and Labels are forwarded unchanged, so any validation of them happens in the
        // service and not here.
        g.MapPost("", async (Guid saleId, CreateBillGroupsRequest req,
                BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.CreateAsync(
                saleId, req.Mode, req.Count, req.Labels,
                req.RequestId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("payment.collect");

        // A null Shares list becomes an empty list, so the service never receives null. Each share
        // is a fraction of the sale item, passed through as-is; for example, Numerator 1 and
        // Denominator 3 assigns one third of the item to that group.
        g.MapPost("/allocate", async (Guid saleId, AllocateBillGroupItemRequest req,
                BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.AllocateAsync(saleId, req.SaleItemId,
                (req.Shares ?? []).Select(s => new BillGroupShareInput(
                    s.BillGroupId, s.Numerator, s.Denominator)).ToList(),
                req.RequestId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("payment.collect");

        // EmptyBodyBehavior.Allow lets a DELETE with no body bind req as null, which then sends a
        // null RequestId. Without it, a bodiless DELETE would fail model binding before the
        // handler runs.
        g.MapDelete("", async (Guid saleId,
                [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] ResetBillGroupsRequest? req,
                BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.ResetAsync(
                saleId, req?.RequestId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("payment.collect");

        // A null Payments list becomes empty. The response pairs a ClosePaymentResultDto, copied
        // field by field from the payment outcome, with the refreshed group view.
        g.MapPost("/{groupId:guid}/pay", async (Guid saleId, Guid groupId,
                PayBillGroupRequest req, BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.PayAsync(
                saleId, groupId, (req.Payments ?? []).ToDtoList(), req.RequestId, ct),
                r => Results.Ok(new BillGroupPayResultDto(
                    new ClosePaymentResultDto(
                        r.Payment.SaleId, r.Payment.Status, r.Payment.GrandTotal,
                        r.Payment.PaidTotal, r.Payment.Remaining, r.Payment.ChangeGiven,
                        r.Payment.Revision, r.Payment.PaymentIds),
                    ToDto(r.View)))))
            .RequireCapability("payment.collect");

        // Each allocation moves part of an existing payment, by amount, onto one bill group. A
        // null Allocations list becomes empty.
        g.MapPost("/assign-payment", async (Guid saleId, AssignBillGroupPaymentRequest req,
                BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.AssignPaymentAsync(saleId, req.PaymentId,
                (req.Allocations ?? []).Select(a => new PaymentAllocationInput(
                    a.BillGroupId, a.Amount)).ToList(), req.RequestId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("payment.collect");

        // Only the payment id and RequestId are sent; the service decides which allocations of
        // that payment to clear.
        g.MapPost("/unassign-payment", async (Guid saleId,
                UnassignBillGroupPaymentRequest req, BillGroupService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.UnassignPaymentAsync(saleId, req.PaymentId,
                req.RequestId, ct), v => Results.Ok(ToDto(v))))
            .RequireCapability("payment.collect");

        return app;
    }

    /// <summary>
    /// Flattens the view into three lists: groups with their items and payment ids, items not yet
    /// fully allocated with their remaining fraction, and payments with unallocated amounts. Each
    /// list is materialized with ToList so the DTO never holds lazy queries.
    /// </summary>
    private static BillGroupsViewDto ToDto(BillGroupsView v) => new(
        v.SaleId, v.SaleStatus, v.GrandTotal, v.PaidTotal, v.SaleRemaining, v.SaleRevision,
        v.Groups.Select(g => new BillGroupDto(
            g.Id, g.Label, g.SeatNo, g.SortOrder, g.Status, g.Total, g.Paid, g.Remaining,
            g.PaidAtUtc, g.RowVersion,
            g.Items.Select(i => new BillGroupItemDto(
                i.SaleItemId, i.LineNumber, i.ProductName, i.SeatNo,
                i.ShareNumerator, i.ShareDenominator,
                i.Quantity, i.Net, i.Discount, i.Tax, i.Gross)).ToList(),
            g.PaymentIds)).ToList(),
        v.UnallocatedItems.Select(i => new UnallocatedItemDto(
            i.SaleItemId, i.LineNumber, i.ProductName, i.SeatNo,
            i.LineQuantity, i.LineTotal, i.RemainingNumerator, i.RemainingDenominator,
            i.Quantity, i.Net, i.Discount, i.Tax, i.Gross)).ToList(),
        v.UnallocatedPayments.Select(p => new UnallocatedPaymentDto(
            p.PaymentId, p.Method, p.Amount, p.Allocated, p.Remaining,
            p.ReceivedAtUtc)).ToList());
}
