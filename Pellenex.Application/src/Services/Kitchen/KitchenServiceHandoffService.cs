/*
 * Moves kitchen ticket items into the picked-up and served states. PickUpAsync and
 * DeliverItemAsync pass a single item to a shared KitchenItemTransitionRunner, together with the
 * allowed source statuses, the target status and the session user as actor. DeliverTicketAsync
 * runs its own transaction. It locks the ticket, checks that the ticket is neither delivered nor
 * closed, moves every Ready or PickedUp line to Served, recomputes the ticket summary through
 * KitchenTicketRollup and commits. Any failure before the commit rolls the transaction back, so
 * either all eligible lines are served or none are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Mutfak/hazırlık personelinin hazır bıraktığı kalemi (<c>ready</c>) servise alıp
/// masaya teslim eden (<c>delivered</c>) akış.
/// <para>Tüm dönüşümler tek transaction içinde çalışır: kalem satırı WHERE durum koşuluyla
/// güncellenir, fiş özeti aynı transaction'da tüm kalemlerden yeniden hesaplanır.</para>
/// </summary>
public sealed class KitchenServiceHandoffService
{
    /// <summary>Servise alma yalnız hazır kalemlere uygulanır.</summary>
    private static readonly KitchenItemStatus[] FromForPickUp =
    {
        KitchenItemStatus.Ready
    };

    /// <summary>Teslim yalnız hazır/serviste kalemlere uygulanır.</summary>
    private static readonly KitchenItemStatus[] FromForDeliver =
    {
        KitchenItemStatus.Ready,
        KitchenItemStatus.PickedUp
    };

    private readonly IUnitOfWork _uow;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _items;
    private readonly IKitchenWorkflowRepository _workflow;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ILogger<KitchenServiceHandoffService> _logger;
    private readonly KitchenItemTransitionRunner _runner;

    public KitchenServiceHandoffService(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        IPosSession session,
        ILogger<KitchenServiceHandoffService> logger)
    {
        _uow = uow;
        _tickets = tickets;
        _items = items;
        _workflow = workflow;
        _clock = clock;
        _session = session;
        _logger = logger;
        // The runner is built once from this service's own unit of work, repositories, clock and
        // logger.
        _runner = new KitchenItemTransitionRunner(uow, tickets, items, workflow, clock, logger);
    }

    /// <summary>Servise alma: kalem hazır bekliyor olmalı.</summary>
    public Task<Result<KitchenTicketItem>> PickUpAsync(Guid itemId, CancellationToken ct = default)
        => _runner.RunAsync(itemId, FromForPickUp, KitchenItemStatus.PickedUp, _session.UserId, ct);

    /// <summary>Masaya teslim: hazır veya serviste olan kalem kabul edilir.</summary>
    public Task<Result<KitchenTicketItem>> DeliverItemAsync(Guid itemId, CancellationToken ct = default)
        => _runner.RunAsync(itemId, FromForDeliver, KitchenItemStatus.Served, _session.UserId, ct);

    /// <summary>
    /// Hazır bekleyen tüm kalemleri tek seferde teslim eder. Fiş kilitlenir; hazır olmayan
    /// kalemler atlanır; iptal olmuşsa durum değiştirilemez.
    /// </summary>
    public async Task<Result<KitchenTicketResult>> DeliverTicketAsync(Guid ticketId, CancellationToken ct = default)
    {
        // Every return path below either commits, or rolls back through FailAsync or the catch
        // block.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The ticket is fetched through LockForUpdateAsync before any item is read. A null
            // result rolls back and returns not_found.
            var ticket = await _tickets.LockForUpdateAsync(ticketId, ct).ConfigureAwait(false);
            if (ticket == null)
                return await FailAsync(new Error("not_found", "Mutfak fişi bulunamadı."), ct).ConfigureAwait(false);
            // Delivered is checked before TicketClosed, so an already delivered ticket gets its
            // own conflict message.
            if (ticket.Status == KitchenTicketStatus.Delivered)
                return await FailAsync(Error.Conflict("Bu fiş zaten teslim edildi."), ct).ConfigureAwait(false);
            Error? closed = KitchenWorkflowErrors.TicketClosed(ticket);
            if (closed != null) return await FailAsync(closed, ct).ConfigureAwait(false);

            // One timestamp and one actor are used for every line transition and for the rollup,
            // so all changes in a single delivery carry the same time.
            DateTime now = _clock.UtcNow;
            Guid? actor = _session.UserId;
            IReadOnlyList<KitchenTicketItem> all = await _items.ListByTicketAsync(ticketId, ct).ConfigureAwait(false);

            // Both Ready and PickedUp lines qualify. Lines in any other status are left
            // untouched.
            var deliverable = all.Where(l => FromForDeliver.Contains(l.Status)).ToList();
            // Lines Ready, PickedUp and Served deliver two lines. A ticket with no Ready or
            // PickedUp line fails with a conflict and changes nothing.
            if (deliverable.Count == 0)
                return await FailAsync(Error.Conflict("Fişte teslim edilecek hazır kalem yok."), ct).ConfigureAwait(false);

            foreach (KitchenTicketItem line in deliverable)
            {
                // Each transition passes FromForDeliver again. A line whose status changed after
                // the list was read fails to move, and that first failure rolls back every line
                // already served in this loop.
                KitchenItemTransition transition = await _workflow.TryTransitionItemAsync(
                    line.Id, FromForDeliver, KitchenItemStatus.Served, actor, now, ct).ConfigureAwait(false);
                if (!transition.Succeeded) return await FailAsync(KitchenWorkflowErrors.Conflict(transition, KitchenItemStatus.Served), ct).ConfigureAwait(false);
            }

            // The summary is recomputed from all items after the line updates, inside the same
            // transaction, and the returned list goes into the result.
            IReadOnlyList<KitchenTicketItem> updated = await KitchenTicketRollup.ApplyAsync(
                ticket, _tickets, _items, now, actor, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "{ActorId} kullanıcısı {TicketId} mutfak fişinden {Count} kalemi teslim etti; fiş durumu {Status}.",
                actor, ticketId, deliverable.Count, ticket.Status);
            return Result.Success(new KitchenTicketResult(ticket, updated));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{TicketId} mutfak fişi teslim edilemedi.", ticketId);
            // CancellationToken.None lets the rollback run even when the failure came from a
            // cancelled ct. The caller gets a generic unexpected error, and the exception details
            // go only to the log.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<KitchenTicketResult>(
                Error.Unexpected("Mutfak fişi teslim edilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Every expected failure inside the transaction goes through here, so each early return rolls
    /// back before reporting the error.
    /// </summary>
    private async Task<Result<KitchenTicketResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<KitchenTicketResult>(error);
    }
}
