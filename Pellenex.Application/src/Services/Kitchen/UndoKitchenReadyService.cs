/*
 * Undoes the Ready mark on kitchen items, either one item or every eligible item on a ticket, but
 * only for items marked ready within Window. Each public method opens a read-committed unit of
 * work, loads the ticket through LockForUpdateAsync and rejects a closed ticket. It then asks the
 * workflow repository for a conditional undo with now minus Window as the cutoff. After at least
 * one successful undo, KitchenTicketRollup recomputes the ticket before commit. Expected failures
 * roll back through FailAsync, and exceptions roll back and return a generic unexpected error.
 */
using System;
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
/// Hazır (<see cref="KitchenItemStatus.Ready"/>) işaretlenmiş mutfak kalemini yine <c>Hazırlanıyor</c>'a geri alır.
/// </summary>
/// <remarks>
/// Geri alma, <see cref="IKitchenWorkflowRepository.TryUndoReadyAsync"/> ile koşullu tek bir adımda yapılır;
/// yalnız <see cref="Window"/> içinde işaretlenmiş kalemler geri alınabilir.
/// </remarks>
public sealed class UndoKitchenReadyService
{
    /// <summary>
    /// Geri alma penceresi.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    private readonly IUnitOfWork _uow;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _items;
    private readonly IKitchenWorkflowRepository _workflow;
    private readonly IClock _clock;
    private readonly ILogger<UndoKitchenReadyService> _log;
    /// <summary>
    /// Optional; without a session, the actor id passed to the workflow, the rollup and the log
    /// messages is null.
    /// </summary>
    private readonly IPosSession? _session;

    public UndoKitchenReadyService(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        ILogger<UndoKitchenReadyService> logger,
        IPosSession? session = null)
    {
        _uow = uow;
        _tickets = tickets;
        _items = items;
        _workflow = workflow;
        _clock = clock;
        _log = logger;
        _session = session;
    }

    /// <summary>Yakın geçmişte hazır işaretlenmiş tek bir kalemi geri alır.</summary>
    public async Task<Result<KitchenTicketItem>> UndoItemAsync(Guid itemId, CancellationToken ct = default)
    {
        // The transaction starts before any read, so the item lookup, ticket lock, conditional
        // undo and rollup are committed or rolled back together.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var item = await _items.GetByIdAsync(itemId, ct).ConfigureAwait(false);
            if (item is null)
            {
                return await FailAsync<KitchenTicketItem>(new Error("not_found", "Mutfak kalemi bulunamadı."), ct).ConfigureAwait(false);
            }

            // The ticket can only be fetched after the item, because the item supplies TicketId;
            // the closed-ticket check below depends on this row.
            var ticket = await _tickets.LockForUpdateAsync(item.TicketId, ct).ConfigureAwait(false);
            if (ticket is null)
            {
                return await FailAsync<KitchenTicketItem>(new Error("not_found", "Mutfak fişi bulunamadı."), ct).ConfigureAwait(false);
            }

            // Önce fiş — kapandıysa geri alma denenmez.
            if (KitchenWorkflowErrors.TicketClosed(ticket) is { } closedErr)
            {
                return await FailAsync<KitchenTicketItem>(closedErr, ct).ConfigureAwait(false);
            }

            var now = _clock.UtcNow;
            // The cutoff passed is now minus Window: with now at 12:05:00 the repository gets
            // 12:03:00 as the earliest ready time it may undo.
            var transition = await _workflow.TryUndoReadyAsync(itemId, now - Window, _session?.UserId, now, ct).ConfigureAwait(false);
            if (!transition.Succeeded)
            {
                // Exists separates an item that disappeared before the conditional undo from one
                // whose state blocked it. UndoConflict reads Ready with a null or
                // older-than-Window ReadyAtUtc as an expired window and any other Ready as a
                // concurrent change. For example, ready 3 minutes ago gives the expired message.
                // It also maps PickedUp, Served and Voided to their own messages.
                var error = transition.Exists
                    ? UndoConflict(transition, item.ReadyAtUtc, now)
                    : new Error("not_found", "Mutfak kalemi bulunamadı.");
                return await FailAsync<KitchenTicketItem>(error, ct).ConfigureAwait(false);
            }

            // The rollup runs only after a successful undo, so the ticket status reflects the
            // reverted item; the log below reads ticket.Status after it.
            await KitchenTicketRollup.ApplyAsync(ticket, _tickets, _items, now, _session?.UserId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _log.LogInformation(
                "{ActorId} kullanıcısı {ItemId} mutfak kalemini hazırdan geri aldı; fiş durumu {Status}.",
                _session?.UserId, itemId, ticket.Status);
            return Result.Success(transition.Item!); // Succeeded ⇒ Item doludur.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{ItemId} mutfak kalemi hazırdan geri alınamadı.", itemId);
            // CancellationToken.None lets the rollback run even when the failure came from a
            // cancelled ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<KitchenTicketItem>(Error.Unexpected("Hazır işareti geri alınamadı. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>Yakın geçmişte hazır işaretlenmiş <b>bu fişteki</b> tüm kalemleri geri alır.</summary>
    public async Task<Result<KitchenTicketResult>> UndoTicketAsync(Guid ticketId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var ticket = await _tickets.LockForUpdateAsync(ticketId, ct).ConfigureAwait(false);
            if (ticket is null)
            {
                return await FailAsync<KitchenTicketResult>(new Error("not_found", "Mutfak fişi bulunamadı."), ct).ConfigureAwait(false);
            }

            // Önce fiş — kapandıysa geri alma denenmez.
            if (KitchenWorkflowErrors.TicketClosed(ticket) is { } closedErr)
            {
                return await FailAsync<KitchenTicketResult>(closedErr, ct).ConfigureAwait(false);
            }

            var now = _clock.UtcNow;
            // The line list is a snapshot; each undo below is still conditional, so a line that
            // changed after this read simply fails its transition.
            var lines = await _items.ListByTicketAsync(ticketId, ct).ConfigureAwait(false);
            var ready = lines.Where(l => l.Status == KitchenItemStatus.Ready).ToList();

            // undone counts successful undos. firstError keeps only the earliest rejection,
            // because ??= never overwrites it.
            var undone = 0;
            Error? firstError = null;
            foreach (var line in ready)
            {
                var transition = await _workflow.TryUndoReadyAsync(line.Id, now - Window, _session?.UserId, now, ct).ConfigureAwait(false);
                if (transition.Succeeded)
                {
                    undone++;
                    continue;                                                         // pencerede — geri alındı
                }

                // Worked case: three Ready lines, where the first is past the window, the second
                // is undone and the third was picked up meanwhile. That ends with undone = 1 and
                // firstError holding the expired message. Because undone is not zero, the error is
                // dropped and the call succeeds with a partial undo.
                firstError ??= UndoConflict(transition, line.ReadyAtUtc, now);
            }

            // With no Ready lines at all, firstError stays null. The fallback then tells a ticket
            // whose lines were picked up or served apart from one with nothing ready.
            if (undone == 0)
            {
                // Geri alınabilecek tek bir kalem olmayan bir fiş üzerinde ticket-geri-alma REDDEDİLİR (no-op sayılmaz).
                return await FailAsync<KitchenTicketResult>(firstError
                    ?? (lines.Any(l => l.Status is KitchenItemStatus.PickedUp or KitchenItemStatus.Served)
                        ? Error.Conflict("Garson bu fişi servise aldı; hazır işareti geri alınamaz.")
                        : Error.Conflict("Fişte geri alınacak hazır kalem yok.")), ct).ConfigureAwait(false);
            }

            // The rollup result is returned alongside the locked ticket in KitchenTicketResult.
            var updated = await KitchenTicketRollup.ApplyAsync(ticket, _tickets, _items, now, _session?.UserId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _log.LogInformation(
                "{ActorId} kullanıcısı {TicketId} fişinden {Count} kalemi hazırdan geri aldı.",
                _session?.UserId, ticketId, undone);
            return Result.Success(new KitchenTicketResult(ticket, updated));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{TicketId} mutfak fişi hazırdan geri alınamadı.", ticketId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<KitchenTicketResult>(Error.Unexpected("Hazır işareti geri alınamadı. Lütfen yeniden deneyin."));
        }
    }

    // Reddedilen geri almanın mesajı.
    private static Error UndoConflict(KitchenItemTransition transition, DateTime? readyAtUtc, DateTime nowUtc) =>
        transition.CurrentStatus switch
        {
            KitchenItemStatus.PickedUp =>
                Error.Conflict($"Bu kalemi {(string.IsNullOrWhiteSpace(transition.PickedUpByName) ? "başka bir çalışan" : transition.PickedUpByName.Trim())} servise aldı; hazır işareti geri alınamaz. Gerekirse yönetici geri bırakabilir."),
            KitchenItemStatus.Served =>
                Error.Conflict("Bu kalem teslim edildi; hazır işareti geri alınamaz."),
            KitchenItemStatus.Voided =>
                Error.Conflict("Bu kalem iptal edildi."),
            KitchenItemStatus.Ready when readyAtUtc is null || nowUtc - readyAtUtc.Value > Window =>
                Error.Conflict("Geri alma süresi (2 dk) doldu; gerekirse yönetici geri bırakabilir."),
            KitchenItemStatus.Ready =>
                Error.Conflict("Kalem durumu değişti; yeniden deneyin."),
            _ =>
                Error.Conflict("Bu kalem hazır değil; geri alınacak bir şey yok."),
        };

    /// <summary>
    /// Every expected failure path returns through here, so the transaction opened by BeginAsync is
    /// always rolled back before the error is returned; unlike the catch blocks, this rollback
    /// honours the caller's ct.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
