/*
 * Performs one guarded status change on a single kitchen line and recomputes its ticket's status
 * within one ReadCommitted unit of work. RunAsync reads the line to find its ticket and loads that
 * ticket through LockForUpdateAsync. It rejects a cancelled or closed ticket, then asks the
 * workflow repository to move the line, with allowedFrom as the permitted source statuses. On
 * success KitchenTicketRollup updates the ticket and the transaction commits; each failure rolls
 * back through FailAsync or the catch block.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Executes one guarded kitchen-line transition and recomputes the parent ticket's
/// aggregate status in the same transaction.
/// </summary>
internal sealed class KitchenItemTransitionRunner
{
    private readonly IUnitOfWork _uow;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _items;
    private readonly IKitchenWorkflowRepository _workflow;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public KitchenItemTransitionRunner(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        ILogger logger)
    {
        _uow = uow;
        _tickets = tickets;
        _items = items;
        _workflow = workflow;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<KitchenTicketItem>> RunAsync(
        Guid itemId, IReadOnlyCollection<KitchenItemStatus> allowedFrom,
        KitchenItemStatus to, Guid? actorId, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The line is read first because only the line carries TicketId, which is needed to
            // load the ticket.
            var itemEntity = await _items.GetByIdAsync(itemId, ct).ConfigureAwait(false);
            if (itemEntity is null)
                return await FailAsync(new Error("not_found", "Mutfak kalemi bulunamadı."), ct).ConfigureAwait(false);

            var ticket = await _tickets.LockForUpdateAsync(itemEntity.TicketId, ct).ConfigureAwait(false);
            if (ticket is null)
                return await FailAsync(new Error("not_found", "Mutfak fişi bulunamadı."), ct).ConfigureAwait(false);

            var closedError = KitchenWorkflowErrors.TicketClosed(ticket);
            if (closedError is not null)
                return await FailAsync(closedError, ct).ConfigureAwait(false);

            var now = _clock.UtcNow;
            var transition = await _workflow
                .TryTransitionItemAsync(itemId, allowedFrom, to, actorId, now, ct)
                .ConfigureAwait(false);
            // A failed transition becomes a status conflict when transition.Exists is true and
            // not_found otherwise, even though GetByIdAsync found the line above.
            if (!transition.Succeeded)
            {
                var error = transition.Exists
                    ? KitchenWorkflowErrors.Conflict(transition, to)
                    : new Error("not_found", "Mutfak kalemi bulunamadı.");
                return await FailAsync(error, ct).ConfigureAwait(false);
            }

            // The rollup's returned line list is discarded here; only its effect on the ticket
            // matters, and ticket.Status is logged after the commit.
            await KitchenTicketRollup.ApplyAsync(ticket, _tickets, _items, now, actorId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Mutfak kalemi {ItemId}: {To} (kullanıcı {ActorId}); {TicketId} fişinin durumu: {TicketStatus}.",
                itemId, to, actorId, ticket.Id, ticket.Status);
            // Returns the line as reported by the transition, not the entity read at the start.
            return Result.Success(transition.Item);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mutfak kalemi {ItemId}, {To} durumuna geçirilemedi.", itemId, to);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<KitchenTicketItem>(
                Error.Unexpected("Mutfak kalemi güncellenemedi. Lütfen yeniden deneyin."));
        }
    }

    private async Task<Result<KitchenTicketItem>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<KitchenTicketItem>(error);
    }
}
