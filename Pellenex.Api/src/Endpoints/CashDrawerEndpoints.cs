using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.Cash;

namespace Pellenex.Api.Endpoints;

/// <summary>POST /open body.</summary>
public sealed record OpenCashDrawerRequest(string? Reason, string? Note);

public static class CashDrawerEndpoints
{
    /// <summary>Cash-drawer auditing — records that someone asked for the
    /// drawer to be opened.</summary>
    public static IEndpointRouteBuilder MapCashDrawerEndpoints(this IEndpointRouteBuilder app)
    {
        // Explicit manual open. Gated on the `cash.drawer_open` capability,
        // not just "logged in".
        var g = app.MapGroup("/api/v1/cash-drawer")
                   .RequireAuthorization()
                   .RequireValidLicense()
                   .RequireCapability("cash.drawer_open");

        // Reason and Note may be null and reach the service unchanged. The response returns only
        // the new record's id and UTC open time, not the full record.
        g.MapPost("/open", async (OpenCashDrawerRequest req, RecordCashDrawerOpenService svc, CancellationToken ct) =>
            (await svc.ExecuteAsync(req?.Reason, req?.Note, ct))
                .Match(r => Results.Ok(new { id = r.Id, openedAtUtc = r.OpenedAtUtc })));

        return app;
    }
}
