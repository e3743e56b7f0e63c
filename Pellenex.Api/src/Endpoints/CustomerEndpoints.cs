/*
 * Registers the customer HTTP routes in one route group, which requires an authenticated caller
 * with a valid license. Each route then adds its own capability check or the "Management" policy.
 * The write routes pass request fields to an application service and turn its result into a
 * response through Match. The list, by-id and by-phone reads run their repository call through
 * ReadScope with the unit of work. The statement route parses its optional date bounds before it
 * calls its service.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Parties;
using Pellenex.Shared.Results;

namespace Pellenex.Api.Endpoints;

public static class CustomerEndpoints
{
    public static IEndpointRouteBuilder MapCustomerEndpoints(this IEndpointRouteBuilder app)
    {
        // Requirements set on the group apply to every route below, so each route must pass both
        // these checks and its own added one.
        var group = app.MapGroup("/api/v1/customers")
            .RequireAuthorization()
            .RequireValidLicense();

        group.MapPost("/", async (
            CreateCustomerRequest req,
            CreateCustomerService svc,
            CancellationToken ct) =>
        {
            // The arguments are positional, so the cancellation token has to stay between
            // CreditLimit and the optional fields to match the service signature.
            var result = await svc.ExecuteAsync(req.Name, req.Phone, req.CreditLimit, ct, req.PriceListId, req.ExternalCode, req.OnAccountAllowed);
            return result.Match(
                c => Results.Ok(c));
        }).RequireCapability("payment.collect");

        group.MapPut("/{id:guid}", async (
            Guid id,
            UpdateCustomerRequest req,
            UpdateCustomerService svc,
            CancellationToken ct) =>
        {
            // OnAccountAllowed comes positionally after the named setExtras argument, so the order
            // of these arguments must be kept if the signature changes.
            var result = await svc.ExecuteAsync(id, req.Name, req.Phone, req.CreditLimit, ct, req.PriceListId, req.ExternalCode, setExtras: true, req.OnAccountAllowed);
            return result.Match(_ => Results.Ok());
        }).RequireAuthorization("Management");

        group.MapPost("/{id:guid}/balance-adjustments", async (
            Guid id,
            CustomerBalanceAdjustmentRequest req,
            AdjustCustomerBalanceService svc,
            CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(
                id, req.RequestId, req.ExpectedBalance, req.NewBalance, req.Reason, ct);
            // On success this route answers 204 with no body, unlike create and update, which
            // answer 200.
            return result.Match(_ => Results.NoContent());
        }).RequireAuthorization("Management");

        group.MapPost("/{id:guid}/payments", async (
            Guid id,
            CustomerPaymentRequest req,
            ReceiveCustomerPaymentService svc,
            CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(id, req.Amount, req.Note, ct, req.RequestId, req.Method);
            // Only the new payment id goes back to the caller, wrapped in its response DTO.
            return result.Match(paymentId => Results.Ok(new CustomerPaymentCreatedResponse(paymentId)));
        }).RequireCapability("payment.collect");

        group.MapPost("/import/csv", async (
            CustomerImportRequest req,
            ImportCustomersCsvService svc,
            CancellationToken ct) =>
        {
            // The same content goes to the service whether or not Preview is set; the endpoint
            // itself does no CSV parsing.
            var result = await svc.ExecuteAsync(req.Content, req.Preview, ct);
            return result.Match(value => Results.Ok(value));
        }).RequireAuthorization("Management");

        // POS müşteri arama / listings: read endpoint'ler tenant_id impersonation'ı
        // için `ReadAsync` scope'una sarılır; aksi halde tracking UoW tenant adını
        // JWT'de görmediği için system-tenant admin kendi olmayan
        // müşterileri Edit/Pay'de bulamıyordu (edit-etme/ödeme silent-yoksay hatası).
        group.MapGet("/", (IUnitOfWork uow, ICustomerRepository repo, CancellationToken ct) =>
            ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct))
            .RequireCapability("table.read");

        // Single-item reads use ReadOrNotFoundAsync, while the list read uses ReadAsync.
        group.MapGet("/{id:guid}", (Guid id, IUnitOfWork uow, ICustomerRepository repo, CancellationToken ct) =>
            ReadScope.ReadOrNotFoundAsync(uow, c => repo.GetByIdAsync(id, c), ct))
            .RequireCapability("table.read");

        // The phone segment has no route constraint, unlike the guid id, so any string reaches the
        // repository unchanged.
        group.MapGet("/by-phone/{phone}", (string phone, IUnitOfWork uow, ICustomerRepository repo, CancellationToken ct) =>
            ReadScope.ReadOrNotFoundAsync(uow, c => repo.GetByPhoneAsync(phone, c), ct))
            .RequireCapability("table.read");

        group.MapGet("/{id:guid}/statement", async (
            Guid id,
            string? from,
            string? to,
            string? tz,
            GetCustomerStatementService svc,
            CancellationToken ct) =>
        {
            // A missing query value stays null and is handed to the service as an open bound.
            DateOnly? fromDate = null;
            DateOnly? toDate = null;
            if (from is not null)
            {
                // The exact format is enforced, so a value with a one-digit month or day is
                // rejected with 400 before the service runs.
                if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var f))
                    return Results.BadRequest(new { error = "from tarihi yyyy-MM-dd biçiminde olmalı" });
                fromDate = f;
            }
            if (to is not null)
            {
                if (!DateOnly.TryParseExact(to, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
                    return Results.BadRequest(new { error = "to tarihi yyyy-MM-dd biçiminde olmalı" });
                toDate = t;
            }
            // The tz string is forwarded as given; it is not checked here.
            var result = await svc.ExecuteAsync(id, fromDate, toDate, tz, ct);
            // The statement lines are copied into response DTOs and materialized with ToList
            // before the totals are attached.
            return result.Match(statement => Results.Ok(new CustomerStatementResponse(
                statement.Lines.Select(x => new CustomerStatementLineResponse(x.DateUtc, x.Kind, x.RefNo, x.Note, x.Amount, x.SaleId)).ToList(),
                statement.TotalDebt,
                statement.TotalCollection,
                statement.CurrentBalance)));
        }).RequireCapability("table.read");

        // Returns the original builder rather than the group, so callers can keep chaining on the
        // app.
        return app;
    }
}
