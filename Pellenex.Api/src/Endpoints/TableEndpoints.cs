/*
 * Maps the table-management endpoints under /api/v1/tables, which require the "Management"
 * authorization policy and the Sales license module. The list route reads tables through
 * ReadScope, using the unit of work and the table repository, and projects each one into a
 * TableManagementResponse that includes its layout fields. The create, update, delete and
 * bulk-layout routes each call their own service and map its Result to an HTTP response with
 * ResultProblemMapper. Only these write routes carry LockedOnBranch("tables").
 */
namespace Pellenex.Api.Endpoints;

using System.Linq;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Tables;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class TableEndpoints
{
    public static IEndpointRouteBuilder MapTableEndpoints(this IEndpointRouteBuilder app)
    {
        // Unlike the draft routes, this group names a policy, so access depends on what
        // "Management" requires, not only on being authenticated.
        var group = app.MapGroup("/api/v1/tables")
            .RequireAuthorization("Management")
            .RequireModule(LicenseModule.Sales);

        // Yönetim ekranı için masa listesi.
        group.MapGet("/management", async (IUnitOfWork uow, ITableRepository repo, CancellationToken ct) =>
        {
            // The repository call receives the value that ReadScope passes into the callback as c,
            // not the endpoint's ct.
            return await ReadScope.ReadAsync(uow, async c =>
            {
                var rows = await repo.ListAsync(c);

                // The response constructor is positional, so the argument order here has to match
                // its parameter order; swapping PosX and PosY, for example, would still compile.
                return rows
                    .Select(t => new TableManagementResponse(
                        t.Id,
                        t.Code,
                        t.Name,
                        t.Section,
                        t.Capacity,
                        t.IsActive,
                        t.PosX,
                        t.PosY,
                        t.Width,
                        t.Height))
                    .ToList();
            }, ct);
        });

        group.MapPost("/management", async (
                CreateTableRequest req,
                CreateTableService svc,
                CancellationToken ct) =>
            {
                // On success the new table's id is returned with 200, wrapped in
                // TableUpsertedResponse.
                Result<Guid> result = await svc.ExecuteAsync(
                    req.Code, req.Name, req.Section, req.Capacity, ct);
                return ResultProblemMapper.Match(
                    result,
                    id => Results.Ok(new TableUpsertedResponse(id)));
            })
            .LockedOnBranch("tables");

        group.MapPut("/management/{id:guid}", async (
                Guid id,
                UpdateTableRequest req,
                UpdateTableService svc,
                CancellationToken ct) =>
            {
                // Update also passes IsActive, which create does not; the bool the service returns
                // is discarded, and success answers 204.
                Result<bool> result = await svc.ExecuteAsync(
                    id, req.Code, req.Name, req.Section, req.Capacity, req.IsActive, ct);
                return ResultProblemMapper.Match(result, _ => Results.NoContent());
            })
            .LockedOnBranch("tables");

        group.MapDelete("/management/{id:guid}", async (
                Guid id,
                DeleteTableService svc,
                CancellationToken ct) =>
            {
                // Success answers 204; any error goes through the same problem mapping as the
                // other write routes.
                Result<bool> result = await svc.ExecuteAsync(id, ct);
                return ResultProblemMapper.Match(result, _ => Results.NoContent());
            })
            .LockedOnBranch("tables");

        // Masa düzeni (pozisyon/boyut) — sürükle-bırak planlayıcı kaydeder.
        // Kodlar değişmez, yalnız yerleşim alanları güncellenir.
        group.MapPut("/management/layout", async (
                UpdateTableLayoutRequest req,
                UpdateTableLayoutService svc,
                CancellationToken ct) =>
            {
                // Each item is reduced to its id and the four geometry fields, and the whole list
                // goes to the service in a single call.
                var updates = req.Items
                    .Select(i => new TableLayoutUpdate(i.Id, i.PosX, i.PosY, i.Width, i.Height))
                    .ToList();
                Result<bool> result = await svc.ExecuteAsync(updates, ct);
                return ResultProblemMapper.Match(result, _ => Results.NoContent());
            })
            .LockedOnBranch("tables");

        return app;
    }
}
