/*
 * Registers the finance API under /api/v1/finance, gated by the Management authorization policy
 * and a license check, with one subgroup for income/expense types and one for entries. Each
 * handler takes its service from dependency injection and checks only the textual kind itself. It
 * then hands the rest to the service and turns the success value of its result into an HTTP
 * response through Match. The private helpers at the bottom shape domain objects into response
 * DTOs and share one kind parser between the type-creation and entry-listing routes.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Finance;
using Pellenex.Domain.Finance;
using Pellenex.Shared.Results;

namespace Pellenex.Api.Endpoints;

public static class FinanceEndpoints
{
    public static IEndpointRouteBuilder MapFinanceEndpoints(this IEndpointRouteBuilder app)
    {
        // Both subgroups inherit the policy and license requirement from this group, so no route
        // below repeats them.
        var g = app.MapGroup("/api/v1/finance").RequireAuthorization("Management").RequireValidLicense();

        var types = g.MapGroup("/types");
        _ = types.MapGet("/", async Task<IResult> (
            IUnitOfWork uow,
            IIncomeExpenseTypeRepository repo,
            CancellationToken ct) => await ReadScope.ReadAsync(uow, async c =>
        {
            var list = await repo.ListAsync(c).ConfigureAwait(false);
            // ToList forces the lazy Select to run inside the read callback, before the scope
            // ends.
            return list.Select(ToTypeResponse).ToList();
        }, ct));

        _ = types.MapPost("/", async Task<IResult> (
            CreateIncomeExpenseTypeRequest req,
            CreateIncomeExpenseTypeService svc,
            CancellationToken ct) =>
        {
            // The kind arrives as text, and anything other than Income or Expense is refused with
            // a 400 before the service runs.
            if (!TryParseKind(req.Kind, out var kind))
                return Results.BadRequest(new { error = "Tür geliri veya gideri olmalı" });

            var r = await svc.ExecuteAsync(req.Name, kind, ct).ConfigureAwait(false);
            return r.Match(type => Results.Ok(ToTypeResponse(type)));
        });

        // The guid route constraint means a non-GUID id never reaches this handler.
        _ = types.MapPut("/{id:guid}", async Task<IResult> (
            Guid id,
            UpdateIncomeExpenseTypeRequest req,
            UpdateIncomeExpenseTypeService svc,
            CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(id, req.Name, req.IsActive, ct).ConfigureAwait(false);
            return r.Match(_ => Results.Ok());
        });

        var entries = g.MapGroup("/entries");
        _ = entries.MapGet("/", async Task<IResult> (
            DateOnly? from,
            DateOnly? to,
            string? kind,
            Guid? typeId,
            ListIncomeExpenseEntriesService svc,
            CancellationToken ct) =>
        {
            // A missing kind query value leaves this null, meaning no kind filter, while a present
            // but unparsable value is a 400.
            IncomeExpenseKind? kindFilter = null;
            if (kind is not null)
            {
                if (!TryParseKind(kind, out var k))
                    return Results.BadRequest(new { error = "Tür geliri veya gideri olmalı" });
                kindFilter = k;
            }

            var r = await svc.ExecuteAsync(from, to, kindFilter, typeId, ct).ConfigureAwait(false);
            // The two totals from the service are passed through beside the mapped items.
            return r.Match(x => Results.Ok(new IncomeExpenseEntriesResponse(
                x.Items.Select(ToEntryResponse).ToList(),
                x.TotalIncome,
                x.TotalExpense)));
        });

        _ = entries.MapPost("/", async Task<IResult> (
            CreateIncomeExpenseEntryRequest req,
            CreateIncomeExpenseEntryService svc,
            CancellationToken ct) =>
        {
            var r = await svc
                .ExecuteAsync(req.TypeId, req.Amount, req.EntryDate, req.Note, ct)
                .ConfigureAwait(false);
            return r.Match(id => Results.Ok(new IncomeExpenseEntryCreatedResponse(id)));
        });

        _ = entries.MapDelete("/{id:guid}", async Task<IResult> (
            Guid id,
            DeleteIncomeExpenseEntryService svc,
            CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(id, ct).ConfigureAwait(false);
            return r.Match(_ => Results.Ok());
        });

        return app;
    }

    /// <summary>
    /// Kind.ToString() yields the enum name, such as "Income", which TryParseKind accepts back.
    /// </summary>
    private static IncomeExpenseTypeResponse ToTypeResponse(IncomeExpenseType x) =>
        new(x.Id, x.Name, x.Kind.ToString(), x.IsActive);

    private static IncomeExpenseEntryResponse ToEntryResponse(IncomeExpenseEntryListItem x) =>
        new(x.Id, x.BranchId, x.TypeId, x.TypeName, x.Kind.ToString(), x.Amount, x.EntryDate, x.Note);

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, even undefined numbers, so the pattern check
    /// narrows the result to the two named kinds, while "expense" or "INCOME" pass.
    /// </summary>
    private static bool TryParseKind(string value, out IncomeExpenseKind kind) =>
        Enum.TryParse(value, ignoreCase: true, out kind)
        && kind is IncomeExpenseKind.Income or IncomeExpenseKind.Expense;
}
