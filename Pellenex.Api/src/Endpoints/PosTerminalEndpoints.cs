/*
 * Maps POS terminal routes under /api/v1/pos/terminals to list claimable terminals, claim one for
 * a device, read the session's terminal name and rename a terminal. Every handler first reads the
 * branch_id claim from the caller's token and answers 400 if it is missing or not a GUID. It then
 * passes that branch to ClaimTerminalService or RenameTerminalService and maps the result to a
 * response record. The group requires an authenticated user, and the claim and rename routes add
 * the Management policy on top.
 */
using System.Security.Claims;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.Cash;

namespace Pellenex.Api.Endpoints;

/// <summary>Kasa (POS terminal) ele geçirme ve adlandırma uçları.
///
/// Aktif-şube bağlamı: token `branch_id` claim'i.
/// </summary>
public static class PosTerminalEndpoints
{
    /// <summary>POS terminal endpoint dizisini kaydeder.</summary>
    public static IEndpointRouteBuilder MapPosTerminalEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/pos/terminals")
            .RequireAuthorization();

        // GET /api/v1/pos/terminals/claimable?deviceId=... -> şubenin ele geçirilebilir kasaları
        group.MapGet("/claimable", async (string deviceId, ClaimsPrincipal principal, ClaimTerminalService svc, CancellationToken ct) =>
        {
            // deviceId is a non-nullable query value, so minimal-API binding rejects a request
            // without it before this runs.
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Oturum şubesi bulunamadı.", statusCode: StatusCodes.Status400BadRequest);

            var result = await svc.ListClaimableAsync(branchId, deviceId, ct);
            // Projects each terminal to a response; OpenCashSession becomes null when no cash
            // session is open, and otherwise it carries only the cashier name and opening time.
            return result.Match(list => Results.Ok(list.Select(t => new ClaimableTerminalResponse(
                t.Id, t.Name, t.Code,
                t.OpenCashSession is null ? null : new ClaimableOpenSessionResponse(t.OpenCashSession.CashierName, t.OpenCashSession.OpenedAtUtc),
                t.LastActivityAtUtc)).ToList()));
        });

        // POST /api/v1/pos/terminals/{id}/claim → ele-geçir
        group.MapPost("/{id:guid}/claim", async (Guid id, ClaimTerminalRequest req, ClaimsPrincipal principal, ClaimTerminalService svc, CancellationToken ct) =>
        {
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Oturum şubesi bulunamadı.", statusCode: StatusCodes.Status400BadRequest);

            var result = await svc.ClaimAsync(id, branchId, req.DeviceId, req.DeviceName, ct);
            return result.Match(r => Results.Ok(new ClaimTerminalResponse(r.TerminalId, r.Name)));
        })
        .RequireAuthorization("Management");

        // GET /api/v1/pos/terminals/current  -> oturumun/kasanın adı (token `terminal_id` claim'inden)
        group.MapGet("/current", async (ClaimsPrincipal principal, RenameTerminalService svc, CancellationToken ct) =>
        {
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Oturum şubesi bulunamadı.", statusCode: StatusCodes.Status400BadRequest);
            // The terminal comes from the token's terminal_id claim, not the route, so a session
            // without one gets 404 rather than 400.
            if (!Guid.TryParse(principal.FindFirst("terminal_id")?.Value, out var terminalId))
                return Results.Problem("Bu oturumun kasası belirlenemedi.", statusCode: StatusCodes.Status404NotFound);

            var result = await svc.GetAsync(terminalId, branchId, ct);
            return result.Match(r => Results.Ok(new TerminalNameResponse(r.TerminalId, r.Name)));
        });

        // PUT /api/v1/pos/terminals/{id}/name        -> kasa adını değiştir (Management yetkisi)
        group.MapPut("/{id:guid}/name", async (Guid id, RenameTerminalRequest req, ClaimsPrincipal principal, RenameTerminalService svc, CancellationToken ct) =>
        {
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Oturum şubesi bulunamadı.", statusCode: StatusCodes.Status400BadRequest);

            var result = await svc.RenameAsync(id, branchId, req.Name, ct);
            return result.Match(r => Results.Ok(new TerminalNameResponse(r.TerminalId, r.Name)));
        })
        .RequireAuthorization("Management");

        // Returns the builder so registrations can be chained.
        return app;
    }
}

/// <summary>
/// Body of the PUT rename route; Name is passed to RenameTerminalService without any check here.
/// </summary>
public sealed record RenameTerminalRequest(string Name);
