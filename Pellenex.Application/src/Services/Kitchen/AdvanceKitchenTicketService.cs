/*
 * Advances the non-voided lines of one kitchen ticket to Preparing or Ready inside a single
 * ReadCommitted unit of work, then recomputes the ticket status through
 * KitchenTicketRollup.ApplyAsync and commits. The requested status is validated before the
 * transaction starts, so a rejected request never touches the unit of work. After BeginAsync, each
 * path ends in CommitAsync, in FailAsync's rollback or in the catch block's rollback. A cancelled
 * ticket that is not yet closed is handled separately: the call only stamps its close time and
 * commits.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Advances every active kitchen line on a ticket and rolls the ticket status up.
/// </summary>
public sealed class AdvanceKitchenTicketService
{
    private readonly IUnitOfWork _uow;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _items;
    private readonly IKitchenWorkflowRepository _workflow;
    private readonly IClock _clock;
    private readonly ILogger<AdvanceKitchenTicketService> _logger;
    private readonly IPosSession? _session;

    public AdvanceKitchenTicketService(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        ILogger<AdvanceKitchenTicketService> logger,
        IPosSession? session = null)
    {
        _uow = uow;
        _tickets = tickets;
        _items = items;
        _workflow = workflow;
        _clock = clock;
        _logger = logger;
        _session = session;
    }

    public async Task<Result<KitchenTicketResult>> ExecuteAsync(
        Guid ticketId, KitchenItemStatus newStatus, CancellationToken ct = default)
    {
        // Delivery statuses get their own conflict before the general check, which would otherwise
        // report them as invalid. The text is the same as
        // KitchenWorkflowErrors.KitchenCannotDeliver.
        if (newStatus is KitchenItemStatus.Served or KitchenItemStatus.PickedUp)
            return Result.Failure<KitchenTicketResult>(
                Error.Conflict("Mutfak teslim işaretleyemez; servis ekranını kullanın."));
        if (newStatus is not (KitchenItemStatus.Preparing or KitchenItemStatus.Ready))
        {
            return Result.Failure<KitchenTicketResult>(
                Error.Validation("Geçerli bir mutfak durumu seçin: Preparing veya Ready."));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var ticket = await _tickets.LockForUpdateAsync(ticketId, ct).ConfigureAwait(false);
            if (ticket is null)
                return await FailAsync(new Error("not_found", "Mutfak fişi bulunamadı."), ct).ConfigureAwait(false);

            var actor = _session?.UserId;
            var now = _clock.UtcNow;
            var lines = await _items.ListByTicketAsync(ticketId, ct).ConfigureAwait(false);

            // This branch must run before TicketClosed, which rejects every cancelled ticket. Here
            // the call closes the ticket and succeeds whatever newStatus was, leaving the lines
            // untouched.
            if (ticket.Status == KitchenTicketStatus.Cancelled && ticket.ClosedAtUtc is null)
            {
                ticket.ClosedAtUtc = now;
                ticket.UpdatedBy = actor;
                await _tickets.UpdateAsync(ticket, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                _logger.LogInformation(
                    "{TicketId} iptal mutfak fişi mutfakta onaylanıp kapatıldı.",
                    ticketId);
                return Result.Success(new KitchenTicketResult(ticket, lines));
            }

            var closedError = KitchenWorkflowErrors.TicketClosed(ticket);
            if (closedError is not null)
                return await FailAsync(closedError, ct).ConfigureAwait(false);

            // Voided lines are ignored. If none remain, or every remaining line is already Ready
            // or later, the request is a conflict rather than a silent no-op.
            var active = lines.Where(l => l.Status != KitchenItemStatus.Voided).ToList();
            if (active.Count == 0 || active.All(l => KitchenStatusRules.IsReadyOrLater(l.Status)))
                return await FailAsync(Error.Conflict("Fiş zaten hazır."), ct).ConfigureAwait(false);

            // The comparison is strict, so lines already at or past the target rank are skipped;
            // asking for Preparing leaves Ready lines alone. Each call passes the line's status as
            // just read as the only allowed source status.
            var targetRank = KitchenStatusRules.Rank(newStatus);
            foreach (var line in active.Where(l => KitchenStatusRules.Rank(l.Status) < targetRank))
            {
                var transition = await _workflow.TryTransitionItemAsync(
                    line.Id, new[] { line.Status }, newStatus, actor, now, ct).ConfigureAwait(false);

                // One failed line rolls back the transitions already made earlier in this loop, so
                // the ticket does not advance halfway.
                if (!transition.Succeeded)
                    return await FailAsync(KitchenWorkflowErrors.Conflict(transition, newStatus), ct)
                        .ConfigureAwait(false);
            }

            // The rollup reloads the lines, so the returned list shows the new statuses rather
            // than the snapshot read above. It may also change ticket.Status, which the log
            // reports.
            var updated = await KitchenTicketRollup.ApplyAsync(
                ticket, _tickets, _items, now, actor, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("{TicketId} mutfak fişi {Status} durumuna ilerletildi.", ticketId, ticket.Status);
            return Result.Success(new KitchenTicketResult(ticket, updated));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{TicketId} mutfak fişi ilerletilemedi.", ticketId);
            // CancellationToken.None keeps an already cancelled ct from stopping the rollback
            // itself.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<KitchenTicketResult>(
                Error.Unexpected("Mutfak fişi ilerletilemedi. Lütfen yeniden deneyin."));
        }
    }

    private async Task<Result<KitchenTicketResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<KitchenTicketResult>(error);
    }
}
