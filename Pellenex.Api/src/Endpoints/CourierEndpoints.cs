/*
 * Maps the authenticated courier and customer delivery-address routes, both gated on the RetailPos
 * license module. Each handler binds route values, query values and the JSON body, calls one
 * method on CourierService or CustomerAddressService, and passes the returned result to
 * ResultProblemMapper.Match. Only the success branch is built here: a mapped list, a new id, or
 * 204 No Content. Reads need the table.read capability. Courier writes need the Management policy
 * and are branch-locked, while address writes need only sale.append.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Sales;

namespace Pellenex.Api.Endpoints;

/// <summary>Kuryeler (listede) + teslimat adresi defteri.</summary>
public static class CourierEndpoints
{
    public static IEndpointRouteBuilder MapCourierEndpoints(this IEndpointRouteBuilder app)
    {
        // Kuryeler — /api/v1/couriers
        var couriers = app.MapGroup("/api/v1/couriers")
            .RequireAuthorization()
            .RequireModule(LicenseModule.RetailPos);

        // The optional all query flag defaults to false when omitted, so a plain GET
        // /api/v1/couriers calls ListAsync(false).
        couriers.MapGet("", async (bool? all, CourierService svc, CancellationToken ct) =>
        {
            var result = await svc.ListAsync(all ?? false, ct);
            // Projects the service rows into CourierResponse records and materializes them with
            // ToList before they go into Ok.
            return ResultProblemMapper.Match(result, rows => Results.Ok(rows.Select(c =>
                new CourierResponse(c.Id, c.Name, c.Phone, c.IsActive, c.Note)).ToList()));
        }).RequireCapability("table.read");

        // Creation returns 200 with a CourierCreatedResponse wrapping the new id, not 201 Created.
        couriers.MapPost("", async (CreateCourierRequest req, CourierService svc, CancellationToken ct) =>
        {
            var result = await svc.CreateAsync(req.Name, req.Phone, req.Note, ct);
            return ResultProblemMapper.Match(result, id => Results.Ok(new CourierCreatedResponse(id)));
        }).RequireAuthorization("Management").LockedOnBranch("couriers");

        // The guid route constraint means a non-guid id never reaches this handler and routing
        // answers 404 instead.
        couriers.MapPut("/{id:guid}", async (Guid id, UpdateCourierRequest req, CourierService svc, CancellationToken ct) =>
        {
            var result = await svc.UpdateAsync(id, req.Name, req.Phone, req.Note, req.IsActive, ct);
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        }).RequireAuthorization("Management").LockedOnBranch("couriers");

        // Müşteri teslimat adresleri — şubeden erişilir (yazma = satış yetkisi)
        var addresses = app.MapGroup("/api/v1/customers/{customerId:guid}/addresses")
            .RequireAuthorization()
            .RequireModule(LicenseModule.RetailPos);

        // The customerId comes from the group route template, so every address handler receives it
        // without its own parameter.
        addresses.MapGet("", async (Guid customerId, CustomerAddressService svc, CancellationToken ct) =>
        {
            var result = await svc.ListAsync(customerId, ct);
            return ResultProblemMapper.Match(result, rows => Results.Ok(rows.Select(a =>
                new CustomerAddressResponse(a.Id, a.CustomerId, a.Label, a.Address, a.Note, a.IsDefault)).ToList()));
        }).RequireCapability("table.read");

        // POST and PUT bind the same SaveCustomerAddressRequest, so both carry the IsDefault flag
        // to the service.
        addresses.MapPost("", async (Guid customerId, SaveCustomerAddressRequest req, CustomerAddressService svc, CancellationToken ct) =>
        {
            var result = await svc.CreateAsync(customerId, req.Label, req.Address, req.Note, req.IsDefault, ct);
            return ResultProblemMapper.Match(result, id => Results.Ok(new CustomerAddressCreatedResponse(id)));
        }).RequireCapability("sale.append");

        // Both route ids go to UpdateAsync, which is given the customer as well as the address id.
        addresses.MapPut("/{addressId:guid}", async (Guid customerId, Guid addressId, SaveCustomerAddressRequest req,
                CustomerAddressService svc, CancellationToken ct) =>
        {
            var result = await svc.UpdateAsync(customerId, addressId, req.Label, req.Address, req.Note, req.IsDefault, ct);
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        }).RequireCapability("sale.append");

        addresses.MapDelete("/{addressId:guid}", async (Guid customerId, Guid addressId,
                CustomerAddressService svc, CancellationToken ct) =>
        {
            var result = await svc.DeleteAsync(customerId, addressId, ct);
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        }).RequireCapability("sale.append");

        // Returning the same builder lets the caller chain further Map calls.
        return app;
    }
}
