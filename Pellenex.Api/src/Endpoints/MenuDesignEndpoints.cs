/*
 * Exposes the menu design HTTP API under /api/v1/menu-designs. It covers design CRUD, a per-design
 * logo, per-design images, shared fonts, assets fetched by their own id, and themes. Every route
 * sits in one group that requires the Management authorization policy and the MenuDesign license
 * module. Handlers only bind input and pass it to MenuDesignService or MenuDesignAssetService,
 * then map a failed result through Error.ToProblem and a successful one to 200, 201 or 204. Raw
 * uploads are buffered from the request body with a byte cap before the service sees them, and a
 * null JSON body yields the 400 from Empty.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.MenuDesigns;
using Microsoft.AspNetCore.Mvc;

namespace Pellenex.Api.Endpoints;

public static class MenuDesignEndpoints
{
    public static IEndpointRouteBuilder MapMenuDesignEndpoints(this IEndpointRouteBuilder app)
    {
        // Policies set on the group apply to every route mapped below, so any route added to group
        // inherits both checks.
        var group = app.MapGroup("/api/v1/menu-designs")
            .RequireAuthorization("Management")
            .RequireModule(Application.Abstractions.LicenseModule.MenuDesign);

        group.MapGet("", async (MenuDesignService svc, CancellationToken ct) =>
        {
            var r = await svc.ListAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        // The guid constraint keeps literal segments such as fonts, themes and assets from being
        // read as an id, so /fonts and /themes reach their own routes.
        group.MapGet("/{id:guid}", async (Guid id, MenuDesignService svc, CancellationToken ct) =>
        {
            var r = await svc.GetAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        group.MapPost("", async ([FromBody] SaveMenuDesignRequest? req, MenuDesignService svc, CancellationToken ct) =>
        {
            // A JSON body of null binds to null here; returning early keeps the service call from
            // dereferencing req.
            if (req is null) return Empty();
            var r = await svc.CreateAsync(req.Name, req.Kind, req.Document, ct).ConfigureAwait(false);
            // The Location header is built from the created design's Id.
            return r.IsFailure ? r.Error.ToProblem() : Results.Created($"/api/v1/menu-designs/{r.Value.Id}", r.Value);
        });

        group.MapPut("/{id:guid}", async (Guid id, [FromBody] SaveMenuDesignRequest? req, MenuDesignService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            // RowVersion from the body goes to UpdateAsync with the new values; what a stale value
            // does is decided there.
            var r = await svc.UpdateAsync(id, req.Name, req.Kind, req.Document, req.RowVersion, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        group.MapDelete("/{id:guid}", async (Guid id, MenuDesignService svc, CancellationToken ct) =>
        {
            var r = await svc.DeleteAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.NoContent();
        });

        // The logo arrives as the raw body, not JSON; its media type comes from the request's
        // Content-Type header, which may be null.
        group.MapPut("/{id:guid}/logo", async (Guid id, HttpRequest request, MenuDesignService svc, CancellationToken ct) =>
        {
            // Same capped chunked read as ReadLimitedAsync, with MaxLogoBytes as the limit.
            using var ms = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await request.Body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                ms.Write(buffer, 0, read);
                if (ms.Length > MenuDesignService.MaxLogoBytes) break;
            }
            var r = await svc.SetLogoAsync(id, ms.ToArray(), request.ContentType, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        group.MapGet("/{id:guid}/logo", async (Guid id, MenuDesignService svc, CancellationToken ct) =>
        {
            var r = await svc.GetLogoAsync(id, ct).ConfigureAwait(false);
            // The stored bytes are served with the content type the service returns for them.
            return r.IsFailure ? r.Error.ToProblem() : Results.File(r.Value.Data, r.Value.ContentType);
        });

        group.MapDelete("/{id:guid}/logo", async (Guid id, MenuDesignService svc, CancellationToken ct) =>
        {
            var r = await svc.RemoveLogoAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.NoContent();
        });

        group.MapGet("/{id:guid}/assets", async (Guid id, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.ListImagesAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        // name has no FromBody attribute, so it binds from the query string, for example POST
        // .../assets?name=hero, while the body holds the raw image.
        group.MapPost("/{id:guid}/assets", async (Guid id, string name, HttpRequest request, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var bytes = await ReadLimitedAsync(request, MenuDesignAssetService.MaxImageBytes, ct).ConfigureAwait(false);
            var r = await svc.AddImageAsync(id, name, bytes, request.ContentType, ct).ConfigureAwait(false);
            // Location points at the shared /assets/{assetId} route rather than under the design,
            // because assets are fetched and deleted by their own id.
            return r.IsFailure ? r.Error.ToProblem() : Results.Created($"/api/v1/menu-designs/assets/{r.Value.Id}", r.Value);
        });

        // Fonts (tasarımcıdan bağımsız, paylaşımlı)
        group.MapGet("/fonts", async (MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.ListFontsAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        // Fonts take no design id; name again binds from the query string and the size cap is
        // MaxFontBytes.
        group.MapPost("/fonts", async (string name, HttpRequest request, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var bytes = await ReadLimitedAsync(request, MenuDesignAssetService.MaxFontBytes, ct).ConfigureAwait(false);
            var r = await svc.AddFontAsync(name, bytes, request.ContentType, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Created($"/api/v1/menu-designs/assets/{r.Value.Id}", r.Value);
        });

        group.MapGet("/assets/{assetId:guid}", async (Guid assetId, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.GetDataAsync(assetId, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.File(r.Value.Data, r.Value.ContentType);
        });

        group.MapDelete("/assets/{assetId:guid}", async (Guid assetId, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.DeleteAsync(assetId, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.NoContent();
        });

        group.MapGet("/themes", async (MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.ListThemesAsync(ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        // UpsertThemeAsync receives only a name and a theme with no id, so matching against an
        // existing theme is left to the service.
        group.MapPut("/themes", async ([FromBody] SaveMenuThemeRequest? req, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            if (req is null) return Empty();
            var r = await svc.UpsertThemeAsync(req.Name, req.Theme, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.Ok(r.Value);
        });

        group.MapDelete("/themes/{id:guid}", async (Guid id, MenuDesignAssetService svc, CancellationToken ct) =>
        {
            var r = await svc.DeleteThemeAsync(id, ct).ConfigureAwait(false);
            return r.IsFailure ? r.Error.ToProblem() : Results.NoContent();
        });

        return app;
    }

    /// <summary>
    /// Copies the body in 16 KB chunks and stops once the buffered length passes limit, leaving the
    /// rest of the body unread. The check runs after each write, so the array can exceed limit by
    /// up to one chunk. For example, with limit 20000, two chunks of 16384 give 16384 and then
    /// 32768, which stops the loop and returns 32768 bytes. An empty body returns an empty array.
    /// </summary>
    internal static async Task<byte[]> ReadLimitedAsync(HttpRequest request, int limit, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            if (ms.Length > limit) break;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Shared 400 problem for the handlers whose JSON body bound to null.
    /// </summary>
    private static IResult Empty() => Results.Problem(detail: "İstek gövdesi gerekli.", statusCode: StatusCodes.Status400BadRequest, title: "Validation failed");
}
