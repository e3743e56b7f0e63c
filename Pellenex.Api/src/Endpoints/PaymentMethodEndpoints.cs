/*
 * Maps the payment-method route group: list, create, ensure meal-card methods, update and delete.
 * Every route inherits the group's authorization and license requirement, and each write route
 * also requires the "Management" policy and carries the LockedOnBranch marker for
 * "payment_methods". Reads go through ReadScope with the unit of work and repository, while each
 * write hands off to its own service. Every returned definition is shaped by ToResponse.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Domain.Cash;
using Microsoft.AspNetCore.Authorization;

namespace Pellenex.Api.Endpoints;

public static class PaymentMethodEndpoints
{
    public static IEndpointRouteBuilder MapPaymentMethodEndpoints(this IEndpointRouteBuilder app)
    {
        // These requirements sit on the group, so all five routes below get them without repeating
        // them.
        var group = app.MapGroup("/api/v1/payment-methods")
            .RequireAuthorization()
            .RequireValidLicense();

        group.MapGet("", async (
                IUnitOfWork uow,
                IPaymentMethodRepository repo,
                CancellationToken ct) =>
            await ReadScope.ReadAsync(uow, async token =>
            {
                var list = await repo.ListAsync(token).ConfigureAwait(false);
                // Select is deferred, so ToList runs the projection inside the callback instead of
                // leaving it for response serialization.
                return list.Select(ToResponse).ToList();
            }, ct));

        group.MapPost("", async (
                CreatePaymentMethodRequest req,
                CreatePaymentMethodService svc,
                CancellationToken ct) =>
            {
                // The token sits between IsActive and Kind, matching the service's parameter
                // order, so Kind and OperatorCode follow it.
                var res = await svc.ExecuteAsync(
                    req.Name,
                    req.Code,
                    req.SortOrder,
                    req.IsActive,
                    ct,
                    req.Kind,
                    req.OperatorCode).ConfigureAwait(false);
                // Only the success projection is given here, and any other outcome is left to
                // ResultProblemMapper.
                return ResultProblemMapper.Match(res, x => Results.Ok(ToResponse(x)));
            })
            .RequireAuthorization("Management")
            .LockedOnBranch(new[] { "payment_methods" });

        group.MapPost("/meal-cards/ensure", async (
                EnsureMealCardPaymentMethodsService svc,
                CancellationToken ct) =>
            {
                var res = await svc.ExecuteAsync(ct).ConfigureAwait(false);
                return ResultProblemMapper.Match(res, list => Results.Ok(list.Select(ToResponse).ToList()));
            })
            .RequireAuthorization("Management")
            .LockedOnBranch(new[] { "payment_methods" });

        group.MapPut("/{id:guid}", async (
                Guid id,
                UpdatePaymentMethodRequest req,
                UpdatePaymentMethodService svc,
                CancellationToken ct) =>
            {
                var res = await svc.ExecuteAsync(
                    id,
                    req.Name,
                    req.Code,
                    req.SortOrder,
                    req.IsActive,
                    ct,
                    req.Kind,
                    req.OperatorCode).ConfigureAwait(false);
                // The same success shape as create, so both return one definition in the response
                // DTO.
                return ResultProblemMapper.Match(res, x => Results.Ok(ToResponse(x)));
            })
            .RequireAuthorization("Management")
            .LockedOnBranch(new[] { "payment_methods" });

        group.MapDelete("/{id:guid}", async (
                Guid id,
                DeletePaymentMethodService svc,
                CancellationToken ct) =>
            {
                var res = await svc.ExecuteAsync(id, ct).ConfigureAwait(false);
                // The success value is discarded and the client gets 204 with no body.
                return ResultProblemMapper.Match(res, _ => Results.NoContent());
            })
            .RequireAuthorization("Management")
            .LockedOnBranch(new[] { "payment_methods" });

        return app;
    }

    /// <summary>
    /// Arguments follow the positional order of the response record's constructor.
    /// </summary>
    private static PaymentMethodDefinitionResponse ToResponse(PaymentMethodDef x) =>
        new(x.Id, x.Name, x.Code, x.SortOrder, x.IsActive, x.Kind, x.OperatorCode);
}
