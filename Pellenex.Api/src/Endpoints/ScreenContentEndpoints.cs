/*
 * Registers the HTTP routes for screen content, playlists and AI administration as minimal-API
 * handlers. Two route groups share the /api/v1/screen-contents prefix: one open to any
 * authenticated caller and one gated by the "Management" policy; a third group under /api/v1/ai
 * also requires "Management". Each handler takes its service from dependency injection and makes
 * one service call, or two for the public playlist and the translation routes. A failed result
 * becomes a problem response through ResultProblemMapper; a success becomes Ok, Created or
 * NoContent. Handlers that take a body answer a missing one with the 400 from Empty, and the
 * upload route reads its raw body through ReadLimitedAsync with a size cap chosen by content type.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts;
using Pellenex.Application.Services.Ai;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Screens;
using Microsoft.AspNetCore.Mvc;

namespace Pellenex.Api.Endpoints;

public static class ScreenContentEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so the call can be chained with other route
    /// registrations.
    /// </summary>
    public static IEndpointRouteBuilder MapScreenContentEndpoints(this IEndpointRouteBuilder app)
    {
        // ── Playlist + data (any signed-in user) ─────────────────────────────
        var pub = app.MapGroup("/api/v1/screen-contents").RequireAuthorization();

        // GET /playlist?target=vitrin → active playlist + total count header
        pub.MapGet("/playlist", async (string target, HttpContext http, ScreenContentService svc, CancellationToken ct) =>
        {
            // The service is called twice. The true call produces the list that is returned; the
            // false call supplies only the count for the header. Only a failure of the first call
            // fails the request.
            var r = await svc.ListPlaylistAsync(target, true, ct).ConfigureAwait(false);
            if (r.IsFailure) return ResultProblemMapper.ToProblem(r.Error);
            var all = await svc.ListPlaylistAsync(target, false, ct).ConfigureAwait(false);
            // If the second call fails, the header is set to 0 and the list is still returned.
            // Invariant culture keeps the number's format independent of the server locale.
            http.Response.Headers["X-Playlist-Total"] = (all.IsSuccess ? all.Value.Count : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Results.Ok(r.Value);
        });

        // GET /{id}/data → raw bytes for an image/board item
        pub.MapGet("/{id:guid}/data", async (Guid id, ScreenContentService svc, CancellationToken ct) =>
        {
            var r = await svc.GetDataAsync(id, ct).ConfigureAwait(false);
            // The service result supplies both the bytes and the content type, so the stored type
            // is used unchanged in the response.
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.File(r.Value.Data, r.Value.ContentType);
        });

        // ── Management ───────────────────────────────────────────────────────
        var mgmt = app.MapGroup("/api/v1/screen-contents").RequireAuthorization("Management");

        // The empty pattern maps GET on the group root. It has the same path as the public group's
        // prefix but needs the stricter policy.
        mgmt.MapGet("", async (ScreenContentService svc, CancellationToken ct) =>
        {
            var r = await svc.ListAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        mgmt.MapPost("/ai", async (CreateAiContentRequest? req, ScreenContentService svc, CancellationToken ct) =>
        {
            // Model binding yields null for an absent or empty JSON body. That case returns the
            // shared 400 instead of reaching the service.
            if (req is null) return Empty();
            var r = await svc.CreateAiAsync(req.Name, req.Prompt, req.Spec, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Created($"/api/v1/screen-contents/{r.Value.Id}", r.Value);
        });

        mgmt.MapPost("/upload", async ([FromQuery] string name, HttpRequest request, ScreenContentService svc, CancellationToken ct) =>
        {
            // Content types starting with "image/" get 5 << 20 = 5,242,880 bytes (5 MiB); anything
            // else, including a missing header (null ?? false), gets 25 << 20 = 26,214,400 bytes.
            var limit = (request.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false) ? 5 << 20 : 25 << 20;
            // The bytes come back as read, which can be a little past the limit. Nothing here
            // rejects an oversized body; it goes to UploadAsync together with the content type.
            var bytes = await ReadLimitedAsync(request, limit, ct).ConfigureAwait(false);
            var r = await svc.UploadAsync(name, bytes, request.ContentType, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Created($"/api/v1/screen-contents/{r.Value.Id}", r.Value);
        });

        mgmt.MapPost("/board", async (LinkBoardRequest? req, ScreenContentService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.LinkBoardAsync(req.DesignId, req.Name, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Created($"/api/v1/screen-contents/{r.Value.Id}", r.Value);
        });

        mgmt.MapPut("/{id:guid}", async (Guid id, UpdateContentRequest? req, ScreenContentService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            // Only Name and Approved from the body reach the service.
            var r = await svc.UpdateAsync(id, req.Name, req.Approved, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        mgmt.MapDelete("/{id:guid}", async (Guid id, ScreenContentService svc, CancellationToken ct) =>
        {
            var r = await svc.DeleteAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.NoContent();
        });

        // Playlist CRUD
        mgmt.MapGet("/playlist/all", async (string target, ScreenContentService svc, CancellationToken ct) =>
        {
            // Uses the false flag, the same one behind the total-count header on the public route.
            var r = await svc.ListPlaylistAsync(target, false, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        mgmt.MapPost("/playlist", async (PlaylistItemInput? req, ScreenContentService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.AddItemAsync(req, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Created($"/api/v1/screen-contents/playlist/{r.Value.Id}", r.Value);
        });

        // "order" cannot satisfy the {id:guid} constraint below, so this literal route and the id
        // route never compete.
        mgmt.MapPut("/playlist/order", async (ReorderRequest? req, ScreenContentService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.ReorderAsync(req.Target, req.Ids, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.NoContent();
        });

        mgmt.MapPut("/playlist/{id:guid}", async (Guid id, PlaylistItemInput? req, ScreenContentService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.UpdateItemAsync(id, req, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        mgmt.MapDelete("/playlist/{id:guid}", async (Guid id, ScreenContentService svc, CancellationToken ct) =>
        {
            var r = await svc.DeleteItemAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.NoContent();
        });

        // ── Settings → Yapay Zeka (AI yönetici paneli) ─────────────────────────
        var ai = app.MapGroup("/api/v1/ai").RequireAuthorization("Management");

        ai.MapGet("/settings", async (AiService svc, CancellationToken ct) =>
        {
            var r = await svc.GetSettingsAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapPut("/settings", async (AiSettingsRequest? req, AiService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            // Passes the model and the monthly USD cap from the body straight to the service.
            var r = await svc.SaveSettingsAsync(req.Model, req.MonthlyCapUsd, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapPut("/key", async (AiKeyRequest? req, AiService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            // The key is passed as received; the response body is whatever SetKeyAsync returns.
            var r = await svc.SetKeyAsync(req.Key, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapDelete("/key", async (AiService svc, CancellationToken ct) =>
        {
            var r = await svc.ClearKeyAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapPost("/generate", async (AiGenerateRequest? req, AiService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            // An omitted Count defaults to 3. BaseSpec and Instruction go through as supplied,
            // null included.
            var r = await svc.GenerateAsync(req.Prompt, req.Count ?? 3, req.BaseSpec, req.Instruction, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapGet("/credit", async (AiService svc, CancellationToken ct) =>
        {
            var r = await svc.GetCreditAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapPost("/credit/request", async (AiCreditRequestBody? req, AiService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.RequestCreditAsync(req.Package, req.Note, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapPost("/translate-missing", async (AiTranslateMissingRequest? req, CatalogI18nService i18n, AiService svc, CancellationToken ct) =>
        {
            // The body is optional here. A null body or Limit gives 60, and any value is clamped
            // to 1..60; for example, 0 → 1 and 200 → 60.
            var limit = Math.Clamp(req?.Limit ?? 60, 1, 60);
            var src = await i18n.ListMissingAsync(limit, ct).ConfigureAwait(false);
            if (src.IsFailure) return ResultProblemMapper.ToProblem(src.Error);
            // With nothing missing, a zeroed result is returned without calling the AI service.
            if (src.Value.Count == 0)
                return Results.Ok(new AiTranslateResult(
                    Array.Empty<AiTranslateProposal>(), 0m, 0, 0, null, 0));
            var r = await svc.TranslateAsync(src.Value, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        ai.MapGet("/translate-estimate", async ([FromQuery] int? limit, CatalogI18nService i18n, AiService svc, CancellationToken ct) =>
        {
            // Uses the same default and clamp as translate-missing, so an estimate with a given
            // limit draws on the same batch size the translate call would take.
            var n = Math.Clamp(limit ?? 60, 1, 60);
            var src = await i18n.ListMissingAsync(n, ct).ConfigureAwait(false);
            if (src.IsFailure) return ResultProblemMapper.ToProblem(src.Error);
            // Unlike translate-missing, there is no empty-list shortcut; an empty list is still
            // handed to the estimator.
            var r = await svc.EstimateTranslateAsync(src.Value, ct).ConfigureAwait(false);
            return r.IsFailure ? ResultProblemMapper.ToProblem(r.Error) : Results.Ok(r.Value);
        });

        return app;
    }

    /// <summary>
    /// Buffers the request body in memory in 64 KiB chunks and checks the size after each write.
    /// The result can exceed limit by up to one chunk: with a 5 MiB limit it holds at most
    /// 5,242,880 + 65,536 bytes. An empty body yields an empty array.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpRequest request, int limit, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            // The check comes after the write, so the chunk that crosses the limit is kept and the
            // loop stops.
            if (ms.Length > limit) break;
        }
        // ToArray copies the buffered bytes, so the array stays valid after the using block
        // disposes the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// The shared 400 problem for a missing body, with a fixed title and a Turkish detail message.
    /// </summary>
    private static IResult Empty() => Results.Problem("İstek gövdesi gerekli.", statusCode: 400, title: "Validation failed");
}
