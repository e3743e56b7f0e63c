/*
 * Maps the HTTP API for cash shifts: opening, the pre-close check, closing, late counting,
 * splitting, the current shift, cash movements and the close policy. Each handler passes the bound
 * request to an application service and turns its result into a response with Match. The close,
 * summary and movement-list endpoints also pass a ShiftAccess built by Access from the caller and
 * the POS session. Every route inherits the group's authorization, licence and "cash.session"
 * capability checks, and some add a stricter requirement.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Reporting;

namespace Pellenex.Api.Endpoints;

public static class CashSessionEndpoints
{
    public static IEndpointRouteBuilder MapCashSessionEndpoints(this IEndpointRouteBuilder app)
    {
        // Each route below inherits these three requirements, and any per-route requirement is
        // added on top of them.
        var g = app.MapGroup("/api/v1/cash-sessions").RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("cash.session");

        g.MapPost("/open", async (OpenShiftRequest req, OpenShiftService svc, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(req.TerminalCode, req.OpeningCash, req.Note, ct);
            return result.Match(r => Results.Ok(new OpenShiftResponse(r.SessionId, r.OpenedAtUtc, r.TerminalCode)));
        });

        g.MapGet("/{sessionId:guid}/close-check", async (Guid sessionId, CloseShiftService svc, CancellationToken ct) =>
        {
            var result = await svc.GetWarningsAsync(sessionId, ct);
            return result.Match(w => Results.Ok(CashMappers.ToResponse(w)));
        });

        g.MapPost("/{sessionId:guid}/close",
            async (Guid sessionId, CloseShiftRequest req, ICurrentUser user, IPosSession session,
                   CloseShiftService svc, CancellationToken ct) =>
            {
                var attempt = await svc.CloseAsync(
                    sessionId, req.ClosingCashCounted, req.Note, req.AcknowledgeWarnings, ct,
                    Access(user, session));
                // When the service asks for confirmation, the reply is a 409 carrying the
                // service's error message and the warnings. The caller can then resend the close
                // with AcknowledgeWarnings set. Otherwise the result is mapped like any other.
                if (attempt.ConfirmationRequired)
                {
                    return Results.Conflict(new ShiftCloseConfirmationRequiredResponse(
                        "shift_close_confirmation_required",
                        attempt.Result.Error!.Message,
                        CashMappers.ToResponse(attempt.Warnings!)));
                }
                return attempt.Result.Match(d => Results.Ok(CashMappers.ToResponse(d)));
            });

        g.MapGet("/{sessionId:guid}/summary", async (Guid sessionId,
            ICurrentUser user, IPosSession session, GetShiftSummaryService svc, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(sessionId, Access(user, session), ct);
            return result.Match(d => Results.Ok(CashMappers.ToResponse(d)));
        });

        // Sonradan sayım; yönetici yetkisi gerektirir.
        g.MapPost("/{sessionId:guid}/count", async (Guid sessionId,
                CountShiftLaterRequest req, CloseShiftService svc, CancellationToken ct) =>
            {
                // On top of the group checks, this route also needs the "Management" policy.
                var result = await svc.CountLaterAsync(
                    sessionId, req.CountedCash, ct, acceptExpected: req.AcceptExpected);
                return result.Match(d => Results.Ok(CashMappers.ToResponse(d)));
            })
            .RequireAuthorization("Management");

        // Vardiya bölme; ayrı bir yetki ister.
        g.MapGet("/{sessionId:guid}/split-preview", async (Guid sessionId,
                HttpRequest http, SplitShiftService svc, CancellationToken ct) =>
            {
                // `?cuts=2026-05-01T12:30:00Z&cuts=...` çoklu-değer query.
                IReadOnlyList<DateTime>? cuts = null;
                // If "cuts" is absent, cuts stays null. If it is present but every entry is blank,
                // an empty list is sent instead, so the service can tell the two cases apart.
                if (http.Query.TryGetValue("cuts", out var raw))
                {
                    var list = new List<DateTime>();
                    // Each query value is split on commas, trimmed, and stripped of empty pieces.
                    // For example, cuts=a,b&cuts=c gives three candidate timestamps.
                    foreach (var s in raw.SelectMany(v => (v ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                    {
                        // Text with no offset is taken as UTC and the parsed value is converted to
                        // UTC. The first value that fails to parse returns a 400, and the service
                        // is never called.
                        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal
                            | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                            return Results.BadRequest(new { error = "validation", message = $"Geçersiz kesim zamanı: {s}" });
                        list.Add(dt);
                    }
                    cuts = list;
                }
                var result = await svc.PreviewAsync(sessionId, cuts, ct);
                return result.Match(p => Results.Ok(new SplitPreviewResponse(
                    p.SessionId, p.AutoSource, p.Cuts,
                    p.Segments.Select(s => new SplitSegmentResponse(
                        s.Index, s.StartUtc, s.EndUtc, s.SaleCount, s.CashTotal, s.CardTotal,
                        s.OtherTotal, s.CashMovementsNet, s.OpeningCash, s.ExpectedCash,
                        s.ClosingCashCounted, s.CountAssumed)).ToList())));
            })
            .RequireCapability("cash.session_split");

        g.MapPost("/{sessionId:guid}/split", async (Guid sessionId,
                SplitShiftRequest req, SplitShiftService svc, CancellationToken ct) =>
            {
                // A body without cuts is sent as an empty array rather than null. RequestId is
                // passed through with the cuts.
                var result = await svc.SplitAsync(sessionId, req.Cuts ?? Array.Empty<DateTime>(),
                    req.RequestId, ct);
                return result.Match(ids => Results.Ok(new SplitShiftResponse(ids)));
            })
            .RequireCapability("cash.session_split");

        g.MapGet("/current", async (IPosSession session, IUnitOfWork uow, ICashSessionRepository repo,
                                    ITerminalRepository terminals, GetShiftSummaryService svc, CancellationToken ct) =>
        {
            // Without a user on the POS session there is no shift to look up, so the reply is 404.
            if (session.UserId is null) return Results.NotFound();
            Guid? openId = null;
            // The unit of work is opened only for the lookup and is rolled back in the finally
            // block even on success. The summary service is then called after it has ended.
            await uow.BeginAsync(ct: ct);
            try
            {
                // Terminalin açık vardiyası — kasa hangi kullanıcı tarafından açıldı olursa olsun.
                var open = await CurrentShift.FindAsync(repo, terminals, session, false, ct);
                openId = open?.Id;
            }
            finally { await uow.RollbackAsync(ct); }
            // A 404 here means the terminal has no open shift, whoever opened it.
            if (openId is null) return Results.NotFound();
            var result = await svc.ExecuteAsync(openId.Value, ct);
            return result.Match(d => Results.Ok(CashMappers.ToResponse(d)));
        });

        g.MapPost("/current/movements", async (CashMovementRequest req,
                RecordCashMovementService svc, CancellationToken ct) =>
            {
                // No session id is taken from the route, because the movement is recorded against
                // the current shift. The new movement's id is returned.
                var result = await svc.ExecuteAsync(
                    req.Direction, req.Category, req.Amount, req.Note, req.RequestId, ct);
                return result.Match(id => Results.Ok(new { id }));
            });

        g.MapGet("/{sessionId:guid}/movements", async (Guid sessionId,
                ICurrentUser user, IPosSession session,
                ListCashMovementsService svc, CancellationToken ct) =>
            {
                var result = await svc.ExecuteAsync(sessionId, Access(user, session), ct);
                return result.Match(rows => Results.Ok(rows.Select(r =>
                    new CashMovementResponse(
                        r.Id, r.Direction, r.Category, r.Amount,
                        r.Reason, r.OccurredAtUtc, r.CreatedByName))));
            });

        // Summary of the close policy — the POS cockpit reads this
        // so a cashier can't open a shift only to be refused at close.
        g.MapGet("/close-settings", async (
            ReportSettingsService settings, CancellationToken ct) =>
        {
            var r = await settings.GetAsync(ct);
            return r.Match(x => Results.Ok(new { blindClose = x.BlindClose, kitchenDisabled = x.KitchenDisabled }));
        });

        return app;
    }

    /// <summary>
    /// The second flag is true only when the user has a role and that role holds the "report.read"
    /// capability. A user without a role gets false.
    /// </summary>
    private static ShiftAccess Access(ICurrentUser user, IPosSession session) =>
        new(user.UserId, user.Role.HasValue && Pellenex.Application.Security.Capabilities.Has(user.Role.Value, "report.read"), session.TerminalId);
}
