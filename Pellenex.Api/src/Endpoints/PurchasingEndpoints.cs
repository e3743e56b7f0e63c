/*
 * Registers the HTTP routes for suppliers and purchase invoices in two route groups, both
 * requiring the "Management" authorization policy and a valid license. Each handler unpacks the
 * request body or query into arguments for an injected application service, awaits it, and passes
 * the result to ResultProblemMapper.Match with a lambda that builds the success response. The
 * supplier list is the exception: it reads the repository through ReadScope.ReadAsync with the
 * unit of work. Two private mappers turn invoice read models into response DTOs.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Purchasing;
using Pellenex.Domain.Purchasing;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Pellenex.Api.Endpoints;

public static class PurchasingEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so the call can be chained during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapPurchasingEndpoints(this IEndpointRouteBuilder app)
    {
        var suppliers = app.MapGroup("/api/v1/suppliers")
            .RequireAuthorization("Management")
            .RequireValidLicense();

        // The repository is not called directly; ReadScope.ReadAsync runs it with the unit of work
        // and passes its own token c into the lambda.
        suppliers.MapGet("/", async (IUnitOfWork uow, ISupplierRepository repo, CancellationToken ct) =>
            await ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct));

        suppliers.MapPost("/", async (CreateSupplierRequest req, CreateSupplierService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(req.Name, req.Phone, req.TaxNo, ct);
            return ResultProblemMapper.Match(r, Results.Ok);
        });

        suppliers.MapPut("/{id:guid}", async (Guid id, UpdateSupplierRequest req, UpdateSupplierService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(id, req.Name, req.Phone, req.TaxNo, req.IsActive, ct);
            // The update result's value is discarded, so success is a 200 with no body.
            return ResultProblemMapper.Match(r, _ => Results.Ok());
        });

        suppliers.MapPost("/{id:guid}/payments", async (Guid id, SupplierPaymentRequest req, PaySupplierService svc, CancellationToken ct) =>
        {
            // The cancellation token sits before RequestId, matching the service's parameter
            // order. RequestId comes from the client's body.
            var r = await svc.ExecuteAsync(id, req.Amount, req.Note, ct, req.RequestId);
            return ResultProblemMapper.Match(r, pid => Results.Ok(new SupplierPaymentCreatedResponse(pid)));
        });

        var inv = app.MapGroup("/api/v1/purchase-invoices")
            .RequireAuthorization("Management")
            .RequireValidLicense();

        // from, to and supplierId bind from the query string as optional filters, and any that are
        // omitted arrive as null.
        inv.MapGet("/", async (DateOnly? from, DateOnly? to, Guid? supplierId, ListPurchaseInvoicesService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(from, to, supplierId, ct);
            return ResultProblemMapper.Match(r, items => Results.Ok(items.Select(ToListResponse).ToList()));
        });

        inv.MapGet("/{id:guid}", async (Guid id, GetPurchaseInvoiceService svc, CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(id, ct);
            return ResultProblemMapper.Match(r, x => Results.Ok(ToDetailResponse(x)));
        });

        inv.MapPost("/", async (CreatePurchaseInvoiceRequest req, CreatePurchaseInvoiceService svc, CancellationToken ct) =>
        {
            // Request lines are projected in order into PurchaseInvoiceLineInput. The argument
            // order ProductId, Quantity, UnitCost, TaxRate, Discount must match that type's
            // constructor.
            var lines = req.Lines.Select(x =>
                new PurchaseInvoiceLineInput(x.ProductId, x.Quantity, x.UnitCost, x.TaxRate, x.Discount)).ToList();
            // ct comes before TaxInclusive, AffectsCost and RequestId, matching the service
            // signature.
            var r = await svc.ExecuteAsync(
                req.SupplierId, req.InvoiceNo, req.InvoiceDate, req.DueDate, req.IsOnAccount, req.Note,
                lines, ct, req.TaxInclusive, req.AffectsCost, req.RequestId);
            return ResultProblemMapper.Match(r, id => Results.Ok(new PurchaseInvoiceCreatedResponse(id)));
        });

        return app;
    }

    private static PurchaseInvoiceListResponse ToListResponse(PurchaseInvoiceListItem x) =>
        new(x.Id, x.SupplierId, x.SupplierName, x.InvoiceNo, x.InvoiceDate, x.DueDate, x.IsOnAccount,
            x.SubTotal, x.TaxTotal, x.GrandTotal, x.Currency);

    /// <summary>
    /// Header fields come from x.Invoice, but SupplierName and Currency come from the wrapper.
    /// Items keep their source order and are not sorted by LineNumber.
    /// </summary>
    private static PurchaseInvoiceDetailResponse ToDetailResponse(PurchaseInvoiceDetail x) =>
        new(x.Invoice.Id, x.Invoice.SupplierId, x.SupplierName, x.Invoice.InvoiceNo, x.Invoice.InvoiceDate,
            x.Invoice.DueDate, x.Invoice.IsOnAccount, x.Invoice.SubTotal, x.Invoice.TaxTotal, x.Invoice.GrandTotal,
            x.Invoice.Note, x.Currency,
            x.Items.Select(i => new PurchaseInvoiceItemResponse(
                i.Id, i.ProductId, i.ProductNameSnapshot, i.Quantity, i.UnitCost, i.TaxRate, i.LineTotal,
                i.LineNumber, i.Discount)).ToList(),
            x.Invoice.DiscountTotal, x.Invoice.TaxInclusive, x.Invoice.AffectsCost);
}
