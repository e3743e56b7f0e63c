/*
 * Maps the update-status HTTP routes under one group. Every route needs the Management policy, and
 * install and cancel also need the Admin role. Each successful call answers with a fresh snapshot
 * converted by ToDto.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Infrastructure.Updates;

namespace Pellenex.Api.Operations;

/// <summary>Sürüm denetimi uçları; okuma Yönetim, kurulum ve iptal Admin.</summary>
public static class UpdateEndpoints
{
    public static IEndpointRouteBuilder MapUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/system/update").RequireAuthorization("Management");

        group.MapGet("", static (UpdateService svc) => Results.Ok(ToDto(svc.Snapshot())));

        group.MapPost("/check", static async (UpdateService svc, CancellationToken ct) =>
        {
            // The check finishes before the snapshot is taken, so the response already reflects
            // its result.
            await svc.CheckAsync(manual: true, ct).ConfigureAwait(false);
            return Results.Ok(ToDto(svc.Snapshot()));
        });

        group.MapPost("/install", static (InstallUpdateRequest req, UpdateService svc) =>
            {
                var when = req?.When;
                // Any other value is rejected before the service is called, including a missing
                // body or a missing field.
                if (when is not ("now" or "night"))
                {
                    return Results.BadRequest(new { error = "when 'now' ya da 'night' olmalı." });
                }
                // The source is fixed to "local". A refusal from the service becomes a 409
                // carrying its error text.
                return svc.RequestInstall("local", when, null, out var error)
                    ? Results.Ok(ToDto(svc.Snapshot()))
                    : Results.Conflict(new { error });
            })
            .RequireAuthorization(static p => p.RequireRole("Admin"));

        group.MapPost("/cancel", static (UpdateService svc) =>
                svc.Cancel()
                    ? Results.Ok(ToDto(svc.Snapshot()))
                    : Results.Conflict(new { error = "Kurulum başladı; iptal edilemez." }))
            .RequireAuthorization(static p => p.RequireRole("Admin"));

        return app;
    }

    /// <summary>
    /// Nested records become DTOs only when present, and State is sent as its enum name.
    /// </summary>
    internal static UpdateStatusResponse ToDto(UpdateSnapshot s) => new(
        CurrentVersion: s.CurrentVersion,
        Available: s.Available is null ? null : new UpdateAvailableDto(s.Available.Version, s.Available.Notes, s.Available.Date, s.Available.Size),
        State: s.State.ToString(),
        Progress: s.Progress,
        LastCheckedAt: s.LastCheckedAt,
        LastError: s.LastError,
        Pending: s.Pending is null ? null : new UpdatePendingDto(s.Pending.Source, s.Pending.When, s.Pending.Version),
        Deferred: s.Deferred);
}
