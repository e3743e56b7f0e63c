/*
 * Maps the open-table draft endpoints under /api/v1/table-drafts to list, read, save and delete
 * one draft per table id. Each handler hands the request to TableDraftService and turns the
 * returned Result into an HTTP response through ResultProblemMapper. Saving sends the client's
 * expected version along with the lines, and the service's answer picks one of three outcomes:
 * saved, deleted or a version conflict.
 */
namespace Pellenex.Api.Endpoints;

using System.Collections.Generic;
using System.Text.Json;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Tables;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

/// <summary>PUT için istek gövdesi: taslak satırları ve beklenen sürüm.</summary>
public sealed record SaveTableDraftRequest(
    List<TableDraftLine> Lines,
    int? ExpectedVersion);

/// <summary>Açık-masa taslağı uçları. Erişim, satışa ekleme yetkisi
/// (sale.append) ve satış lisans modülüyle kısıtlı.</summary>
public static class TableDraftEndpoints
{
    public static IEndpointRouteBuilder MapTableDraftEndpoints(this IEndpointRouteBuilder app)
    {
        // These requirements sit on the group, so every route mapped on it below inherits them.
        var group = app.MapGroup("/api/v1/table-drafts")
            .RequireAuthorization()
            .RequireModule(Application.Abstractions.LicenseModule.Sales)
            .RequireCapability("sale.append");

        group.MapGet("", async (TableDraftService svc, CancellationToken ct) =>
        {
            var list = await svc.ListAsync(ct);
            return ResultProblemMapper.Match(
                list,
                r => Results.Ok(r));
        });

        group.MapGet("/{tableId:guid}", async (Guid tableId, TableDraftService svc, CancellationToken ct) =>
        {
            var result = await svc.GetAsync(tableId, ct);
            return ResultProblemMapper.Match(
                result,
                r => r is null ? Results.NoContent() : Results.Ok(r));
        });

        group.MapPut("/{tableId:guid}", async (
            Guid tableId,
            SaveTableDraftRequest req,
            TableDraftService svc,
            CancellationToken ct) =>
        {
            // A null ExpectedVersion is passed through unchanged, and the service decides how to
            // treat it.
            var result = await svc.SaveAsync(tableId, req.Lines, req.ExpectedVersion, ct);
            return ResultProblemMapper.Match(
                result,
                r => r.Kind switch
                {
                    TableDraftSaveKind.Saved => Results.Ok(r.Draft),
                    TableDraftSaveKind.Deleted => Results.NoContent(),
                    _ => Results.Json(new { draft = r.Draft }, statusCode: StatusCodes.Status409Conflict),
                });
        });

        group.MapDelete("/{tableId:guid}", async (Guid tableId, TableDraftService svc, CancellationToken ct) =>
        {
            var result = await svc.DeleteAsync(tableId, ct);
            // On success the result has no value to map, so it goes straight to 204; on failure
            // its error goes to ToProblem.
            return result.IsSuccess
                ? Results.NoContent()
                : ResultProblemMapper.ToProblem(result.Error);
        });

        return app;
    }
}
