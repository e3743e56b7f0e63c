/*
 * Maps the HTTP endpoints for table reservations and the walk-in waitlist, and turns requests and
 * stored rows into DTOs. Reads scope rows to the session's branch and run through ReadScope with
 * the unit of work. Writes go through ReservationService, and its result is matched into an OK
 * response or a problem. Every response hides the raw phone and note unless the caller's role
 * passes ReservationPii.CanSeeContact. Both route groups need an authenticated user and the
 * TableManagement license module, and each endpoint adds its own capability or role policy on top.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reservations;
using Pellenex.Domain.Reservations;
using Pellenex.Shared.Errors;
using Microsoft.AspNetCore.Authorization;

namespace Pellenex.Api.Endpoints;

/// <summary>Rezervasyon ve bekleme listesi.</summary>
public static partial class ReservationEndpoints
{
    /// <summary>
    /// Bir liste isteğinin izin verilen en geniş gün aralığı. 31 gün "bir aylık rezervasyon defteri"
    /// demektir; daha geniş bir aralık reddedilir.
    /// </summary>
    public const int MaxRangeDays = 31;

    /// <summary>
    /// Registers both route groups on the same builder and returns it, so calls can be chained at
    /// startup.
    /// </summary>
    public static IEndpointRouteBuilder MapReservationEndpoints(this IEndpointRouteBuilder app)
    {
        // Authorization and the module check apply to every reservation route below. The per-route
        // capability or role requirements are added on top of these, not instead of them.
        var group = app.MapGroup("/api/v1/reservations").RequireAuthorization().RequireModule(LicenseModule.TableManagement);

        group.MapGet("", async (DateTime? fromUtc, DateTime? toUtc, IPosSession session, ICurrentUser user, IUnitOfWork uow, IReservationRepository repo, CancellationToken ct) =>
        {
            // Both bounds are optional in the signature, so they are checked here to give a
            // validation problem instead of a binding failure.
            if (fromUtc is null || toUtc is null)
            {
                return global::Pellenex.Api.Bootstrap.ResultProblemMapper.ToProblem(Error.Validation("fromUtc ve toUtc zorunludur."));
            }
            // Bounds without a DateTimeKind are taken as UTC and Local ones are converted, so the
            // range check and the repository query compare UTC values.
            DateTime from = AsUtc(fromUtc.Value), to = AsUtc(toUtc.Value);
            // The range must be non-empty and at most MaxRangeDays long. For example, from the 1st
            // 00:00 to the 1st plus exactly 31 days gives TotalDays 31 and is accepted; one minute
            // more is rejected, and so is to equal to from.
            if (to <= from || (to - from).TotalDays > MaxRangeDays)
            {
                return global::Pellenex.Api.Bootstrap.ResultProblemMapper.ToProblem(Error.Validation($"Aralık 0 ile {MaxRangeDays} gün arasında olmalıdır."));
            }
            // The contact flag is computed once per request and applied to every row in the list.
            bool full = ReservationPii.CanSeeContact(user.Role);
            return await global::Pellenex.Api.Bootstrap.ReadScope.ReadAsync(uow, async c =>
                (await repo.ListRowsAsync(session.BranchId, from, to, c))
                    .Select(x => ToDto(x, full))
                    .ToList(), ct);
        }).RequireCapability("table.read");

        group.MapGet("/{id:guid}", (Guid id, IPosSession session, ICurrentUser user, IUnitOfWork uow, IReservationRepository repo, CancellationToken ct) =>
        {
            return global::Pellenex.Api.Bootstrap.ReadScope.ReadOrNotFoundAsync(uow, async c =>
            {
                ReservationRow? row = await repo.GetRowAsync(id, c);
                // A row from another branch returns null, the same as a missing row, so its
                // existence is not revealed across branches.
                return row is not null && row.BranchId == session.BranchId ? ToDto(row, ReservationPii.CanSeeContact(user.Role)) : null;
            }, ct);
        }).RequireCapability("table.read");

        // The create, update, cancel and no-show routes below use the GreetingRoles policy instead
        // of a capability. Each one shapes its DTO with the same contact rule as the reads.
        group.MapPost("", async (SaveReservationRequest req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.CreateAsync(ToInput(req), req.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireAuthorization(GreetingRoles);

        group.MapPut("/{id:guid}", async (Guid id, SaveReservationRequest req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.UpdateAsync(id, ToInput(req), req.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireAuthorization(GreetingRoles);

        // The body is optional; without it the request id passed to the service is null.
        group.MapPost("/{id:guid}/cancel", async (Guid id, ReservationCommandRequest? req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.CancelAsync(id, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireAuthorization(GreetingRoles);

        group.MapPost("/{id:guid}/no-show", async (Guid id, ReservationCommandRequest? req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.MarkNoShowAsync(id, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireAuthorization(GreetingRoles);

        // Seating uses the sale.append capability instead of a role policy. Every seating field is
        // optional and goes to the service as null when no body is sent.
        group.MapPost("/{id:guid}/seat", async (Guid id, SeatReservationRequest? req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.SeatAsync(id, req?.TableIds, req?.GuestCount, req?.RequestId, req?.WaiterId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireCapability("sale.append");

        // Erasing personal data needs EraseRoles, which is narrower than GreetingRoles because it
        // has no Cashier.
        group.MapPost("/{id:guid}/erase-personal-data", async (Guid id, ReservationCommandRequest? req, ICurrentUser user, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.ErasePiiAsync(id, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, ReservationPii.CanSeeContact(user.Role))));
        }).RequireAuthorization(EraseRoles);

        // The waitlist group repeats the reservation group's authorization and module
        // requirements.
        var waitlist = app.MapGroup("/api/v1/waitlist").RequireAuthorization().RequireModule(LicenseModule.TableManagement);

        waitlist.MapGet("", async (IPosSession session, ICurrentUser user, IClock clock, IUnitOfWork uow, IWaitlistRepository repo, CancellationToken ct) =>
        {
            bool full = ReservationPii.CanSeeContact(user.Role);
            // One clock reading is used for every row, so all waited-minute values in a single
            // response are measured against the same instant.
            DateTime now = clock.UtcNow;
            return await global::Pellenex.Api.Bootstrap.ReadScope.ReadAsync(uow, async c =>
            {
                var rows = await repo.ListWaitingAsync(session.BranchId, c);
                // Position is 1-based and follows the order the repository returns.
                return rows.Select((x, i) => ToDto(x, i + 1, full, now)).ToList();
            }, ct);
        }).RequireCapability("table.read");

        waitlist.MapPost("", async (AddWaitlistRequest req, ICurrentUser user, IClock clock, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.AddToWaitlistAsync(new WaitlistInput(req.PartySize, req.CustomerName, req.CustomerPhone, req.Note, req.QuotedWaitMinutes), req.RequestId, ct);
            // Single-entry responses send position 0, because no queue order is computed here.
            return result.Match(row => Results.Ok(ToDto(row, 0, ReservationPii.CanSeeContact(user.Role), clock.UtcNow)));
        }).RequireCapability("sale.append");

        waitlist.MapPost("/{id:guid}/seat", async (Guid id, SeatWaitlistRequest? req, ICurrentUser user, IClock clock, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.SeatWaitlistAsync(id, req?.TableIds, req?.GuestCount, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, 0, ReservationPii.CanSeeContact(user.Role), clock.UtcNow)));
        }).RequireCapability("sale.append");

        waitlist.MapPost("/{id:guid}/remove", async (Guid id, RemoveWaitlistRequest? req, ICurrentUser user, IClock clock, ReservationService svc, CancellationToken ct) =>
        {
            // A missing body or reason defaults to Cancelled, and parsing ignores case. Text that
            // is not a WaitlistStatus name returns a validation problem before the service is
            // called.
            if (!Enum.TryParse(req?.Reason ?? nameof(WaitlistStatus.Cancelled), ignoreCase: true, out WaitlistStatus reason))
            {
                return global::Pellenex.Api.Bootstrap.ResultProblemMapper.ToProblem(Error.Validation("Çıkış nedeni 'Cancelled' ya da 'Left' olmalıdır."));
            }
            var result = await svc.RemoveFromWaitlistAsync(id, reason, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, 0, ReservationPii.CanSeeContact(user.Role), clock.UtcNow)));
        }).RequireCapability("sale.append");

        waitlist.MapPost("/{id:guid}/erase-personal-data", async (Guid id, ReservationCommandRequest? req, ICurrentUser user, IClock clock, ReservationService svc, CancellationToken ct) =>
        {
            var result = await svc.EraseWaitlistPiiAsync(id, req?.RequestId, ct);
            return result.Match(row => Results.Ok(ToDto(row, 0, ReservationPii.CanSeeContact(user.Role), clock.UtcNow)));
        }).RequireAuthorization(EraseRoles);

        return app;
    }

    /// <summary>
    /// RequireRole passes when the user has any one of the listed roles.
    /// </summary>
    private static void GreetingRoles(AuthorizationPolicyBuilder p) => p.RequireRole("Manager", "Admin", "Cashier");
    private static void EraseRoles(AuthorizationPolicyBuilder p) => p.RequireRole("Manager", "Admin");

    /// <summary>
    /// Normalizes a bound to UTC based on its Kind; only the Unspecified case changes Kind without
    /// shifting the clock value.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        // Kind'siz gelen değer UTC kabul edilir.
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
    /// <summary>Rezervasyon görünümü; ham telefon ve not yalnız fullContact iken döner.</summary>
    private static ReservationDto ToDto(ReservationRow r, bool fullContact) => new(
        r.Id, r.PartySize, r.StartsAtUtc, r.EndsAtUtc, r.DurationMinutes, r.CustomerName,
        fullContact ? r.CustomerPhone! : null!, ReservationPii.MaskPhone(r.CustomerPhone)!,
        fullContact ? r.Note : null, !string.IsNullOrEmpty(r.Note), r.Status.ToString(), r.VisitId,
        r.Tables.Select(t => new ReservationTableDto(t.TableId, t.TableCode ?? "", t.Capacity)).ToList(), r.TablesCapacity,
        ReservationConflicts.CapacityWarning(r.PartySize, r.TablesCapacity, r.Tables.Count),
        r.ConflictAcknowledgedAtUtc is not null, r.ConflictAcknowledgedBy, r.ConflictAcknowledgedAtUtc,
        r.ClosedAtUtc, r.PiiErasedAtUtc, r.CreatedAtUtc, r.RowVersion);
    /// <summary>
    /// Copies the request fields into the service input unchanged; the service owns validation.
    /// </summary>
    private static ReservationInput ToInput(SaveReservationRequest req) => new(req.PartySize, req.StartsAtUtc, req.DurationMinutes, req.CustomerName, req.CustomerPhone, req.Note, req.TableIds, req.AcknowledgeConflict);

    /// <summary>
    /// Waitlist view: raw phone and note only with fullContact, masked phone always, and a flag
    /// that a note exists even when it is hidden. Waited minutes run to ClosedAtUtc, or to nowUtc
    /// while the entry is open, truncated and floored at 0. For example, created 12:00 with now
    /// 12:17:40 gives 17, and a creation time after now gives 0.
    /// </summary>
    private static WaitlistEntryDto ToDto(WaitlistRow r, int position, bool fullContact, DateTime nowUtc) => new(
        r.Id, position, r.PartySize, r.CustomerName,
        fullContact ? r.CustomerPhone : null, ReservationPii.MaskPhone(r.CustomerPhone),
        fullContact ? r.Note : null, !string.IsNullOrEmpty(r.Note),
        r.QuotedWaitMinutes, r.Status.ToString(), r.VisitId, r.CreatedAtUtc,
        (int)Math.Max(0, ((r.ClosedAtUtc ?? nowUtc) - r.CreatedAtUtc).TotalMinutes),
        r.ClosedAtUtc, r.PiiErasedAtUtc, r.RowVersion);
}
