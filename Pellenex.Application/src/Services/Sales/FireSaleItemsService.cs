/*
 * Moves held sale items to the kitchen in one database transaction and returns the fired item ids,
 * the kitchen tickets issued and warnings about earlier courses left waiting. ExecuteAsync
 * validates its input, locks the sale and checks the idempotency store. It then marks the target
 * items as sent, records stock consumption, issues kitchen tickets through KitchenTicketIssuer and
 * commits. A repeated request id with the same payload is answered by BuildReplayResultAsync from
 * the tickets already stored instead of firing again. Every failure path rolls back the unit of
 * work before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Kitchen;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>bekleyen kalem mutfağa gönderir.</summary>
public sealed class FireSaleItemsService
{
    /// <summary>
    /// Key under which idempotency records for this service are stored and looked up.
    /// </summary>
    public const string Operation = "sale.fire";

    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly KitchenTicketIssuer _issuer;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _stockLevels;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<FireSaleItemsService> _logger;
    /// <summary>
    /// The three nullable dependencies are optional: with no idempotency store, requests are not
    /// deduplicated, and with no ticket repository, a replay returns an empty result.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly IKitchenTicketRepository? _tickets;
    private readonly IKitchenTicketItemRepository? _ticketItems;
    /// <summary>
    /// Bundles the optional recipe, consumption and modifier repositories for
    /// RestaurantStockConsumption.ConsumeAsync.
    /// </summary>
    private readonly ConsumptionDeps _consumptionDeps;

    public FireSaleItemsService(
        IUnitOfWork uow, ISaleRepository sales, ISaleItemRepository items,
        KitchenTicketIssuer issuer, IStockMovementRepository movements,
        IStockLevelRepository stockLevels, IPosSession session, IClock clock,
        ILogger<FireSaleItemsService> logger, IIdempotencyStore? idempotency = null,
        IKitchenTicketRepository? tickets = null, IKitchenTicketItemRepository? ticketItems = null,
        IRecipeRepository? recipes = null, ISaleItemConsumptionRepository? consumptions = null,
        ISaleItemModifierRepository? itemModifiers = null)
    {
        _uow = uow; _sales = sales; _items = items; _issuer = issuer;
        _movements = movements; _stockLevels = stockLevels;
        _session = session; _clock = clock; _logger = logger;
        _idempotency = idempotency; _tickets = tickets; _ticketItems = ticketItems;
        _consumptionDeps = new ConsumptionDeps(recipes, consumptions, itemModifiers);
    }

    public async Task<Result<FireSaleItemsResult>> ExecuteAsync(
        Guid saleId,
        Guid? requestId,
        IReadOnlyList<Guid>? saleItemIds,
        int? courseNo,
        CancellationToken ct = default)
    {
        // These checks run before any transaction is opened, so they return failures without a
        // rollback.
        if (requestId is null || requestId.Value == Guid.Empty)
            return Result.Failure<FireSaleItemsResult>(Error.Validation("İşlem kimliği (requestId) zorunludur."));
        if ((saleItemIds is null || saleItemIds.Count == 0) && courseNo is null)
            return Result.Failure<FireSaleItemsResult>(Error.Validation("Gönderilecek kalemler veya servis turu seçilmelidir."));
        // A null courseNo matches neither bound, so a request by item ids alone passes this check.
        if (courseNo is < 1 or > 9)
            return Result.Failure<FireSaleItemsResult>(Error.Validation("Servis turu 1 ile 9 arasında olmalıdır."));
        if (_session.UserId is null)
            return Result.Failure<FireSaleItemsResult>(Error.Validation("Aktif kullanıcı yok"));

        // Deduplicating and sorting lets equivalent requests share one payload hash: ids [b, a, a]
        // and [a, b] both become [a, b]. A null here means the course filter alone picks the
        // items.
        var selectedIds = saleItemIds is { Count: > 0 }
            ? saleItemIds.Distinct().OrderBy(x => x).ToList()
            : null;
        string? payloadHash = _idempotency is null
            ? null
            : IdempotencyHasher.Compute(new { saleId, saleItemIds = selectedIds, courseNo });

        // Everything from here to the commit or rollback belongs to this one transaction.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return await FailAsync(new Error("not_found", "Adisyon bulunamadı.", null), ct).ConfigureAwait(false);

            // The idempotency lookup runs after the sale is locked and before the status checks,
            // so replaying a request still succeeds after the sale has since been closed.
            if (_idempotency is not null)
            {
                var existing = await _idempotency.TryGetAsync(Operation, requestId.Value, ct).ConfigureAwait(false);
                if (existing is not null)
                {
                    // The same request id with a different payload hash is refused, not replayed.
                    if (existing.PayloadHash != payloadHash)
                        return await FailAsync(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct).ConfigureAwait(false);
                    // ResultId holds the sale id recorded by RecordAsync, so the replay rebuilds
                    // its result from that sale's tickets. The rollback afterwards ends the
                    // transaction without changing anything.
                    var replayResult = await BuildReplayResultAsync(existing.ResultId, requestId.Value, ct).ConfigureAwait(false);
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Success(replayResult);
                }
            }

            if (sale.Status != SaleStatus.Open)
                return await FailAsync(Error.Conflict("Bu adisyon kapanmış; kalem gönderilemez."), ct).ConfigureAwait(false);
            if (!sale.RequiresKitchen)
                return await FailAsync(Error.Conflict("Adisyon mutfağa gönderilemez."), ct).ConfigureAwait(false);
            if (sale.BranchId != _session.BranchId)
                return await FailAsync(Error.Validation("Adisyon bu şubeye ait değil."), ct).ConfigureAwait(false);

            var all = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            if (selectedIds is not null)
            {
                // If any selected id does not belong to this sale, the whole request fails and
                // nothing is fired.
                var known = all.Select(i => i.Id).ToHashSet();
                if (selectedIds.Any(id => !known.Contains(id)))
                    return await FailAsync(new Error("not_found", "Adisyon kalemi bulunamadı.", null), ct).ConfigureAwait(false);
            }

            // Only held items qualify. A selected item that was already sent is skipped without an
            // error, so selecting one sent and one held item fires only the held one.
            var targets = all
                .Where(i => SaleItemPrepStates.IsHeld(i)
                            && (selectedIds is null || selectedIds.Contains(i.Id))
                            && (courseNo is null || i.CourseNo == courseNo))
                .OrderBy(i => i.LineNumber)
                .ToList();

            // When nothing is left to fire, the request is still recorded and committed, so a
            // retry with the same id replays an empty result.
            if (targets.Count == 0)
            {
                if (_idempotency is not null)
                    await _idempotency.RecordAsync(Operation, requestId.Value, payloadHash!, sale.Id, ct).ConfigureAwait(false);

                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Success(new FireSaleItemsResult(
                    sale.Id, Array.Empty<Guid>(), Array.Empty<KitchenTicketSummary>(), Array.Empty<string>()));
            }

            var targetIds = targets.Select(t => t.Id).ToHashSet();
            // Items with no course number count as fired but add no course. If no target has a
            // course, highestFired is 0 and no warnings are produced.
            var firedCourses = targets.Where(t => t.CourseNo is not null).Select(t => t.CourseNo!.Value).ToHashSet();
            var highestFired = firedCourses.Count == 0 ? 0 : firedCourses.Max();
            // Warn for every lower course in the sale that still has held items and is not being
            // fired now. For example, firing course 3 while the sale has held course 1 and 2 items
            // gives two warnings, for 1 and 2.
            var warnings = all.Where(i => i.CourseNo is not null
                                          && SaleItemPrepStates.IsHeld(i)
                                          && i.CourseNo.Value < highestFired
                                          && !firedCourses.Contains(i.CourseNo.Value))
                .Select(i => i.CourseNo!.Value)
                .Distinct()
                .OrderBy(c => c)
                .Select(c => $"Önceki tur ({c}) henüz gönderilmedi")
                .ToList();

            // One timestamp is taken so every item fired by this request carries the same
            // FiredAtUtc.
            var now = _clock.UtcNow;
            foreach (var item in targets)
            {
                item.PrepState = "Sent";
                item.FiredAtUtc = now;
                item.FiredBy = _session.UserId;
                item.UpdatedBy = _session.UserId;

                await _items.UpdateAsync(item, ct).ConfigureAwait(false);
            }

            // Stock consumption is recorded only for the items fired now, after their state
            // changes and before the commit.
            await RestaurantStockConsumption.ConsumeAsync(
                sale, targets, _movements, _stockLevels, _clock, _consumptionDeps, _session.UserId, ct).ConfigureAwait(false);

            // The issuer gets targetIds so tickets cover only the items fired in this call. The
            // requestId passed here is what BuildReplayResultAsync later matches against
            // AppendRequestId.
            var issued = await _issuer.IssuePendingAsync(
                sale, "main", null, ct, requestId, targetIds).ConfigureAwait(false);
            // If ticket issuing fails, FailAsync rolls back the item updates and the stock
            // consumption together.
            if (issued.IsFailure)
                return await FailAsync(issued.Error, ct).ConfigureAwait(false);

            sale.UpdatedBy = _session.UserId;
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            // The idempotency record is written in the same transaction as the changes, so it
            // exists only if they commit.
            if (_idempotency is not null)
                await _idempotency.RecordAsync(Operation, requestId.Value, payloadHash!, sale.Id, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            // Logging happens after the commit, so it reports only changes that were saved.
            _logger.LogInformation(
                "{UserId} kullanıcısı {SaleId} adisyonunda {Count} bekleyen kalemi mutfağa gönderdi (marş).",
                _session.UserId, sale.Id, targets.Count);

            // The display name falls back to the station code when the issuer returns no
            // StationName.
            return Result.Success(new FireSaleItemsResult(
                sale.Id,
                targets.Select(t => t.Id).ToList(),
                issued.Value.Tickets.Select(x => new KitchenTicketSummary(
                    x.Ticket.Id, x.Ticket.Number, x.Ticket.Station,
                    x.StationName ?? x.Ticket.Station, x.Items.Count, x.PrintStatus)).ToList(),
                warnings));
        }
        catch (DbException dbEx) when (dbEx.SqlState == "23505"
                                       && _idempotency is not null
                                       && IdempotencyConstraint.IsViolation(dbEx))
        {
            // This branch handles a unique-key violation (SQLSTATE 23505) on the idempotency
            // record, meaning a concurrent request with the same id committed first. The failed
            // transaction is rolled back and a fresh one is opened only to read the winner's
            // record. CancellationToken.None keeps this cleanup from being cancelled partway.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            try
            {
                var raced = await _idempotency.TryGetAsync(Operation, requestId.Value, CancellationToken.None).ConfigureAwait(false);
                // If the record still cannot be read, the duplicate cannot be confirmed, so an
                // unexpected error is returned rather than a replay.
                if (raced is null)
                    return Result.Failure<FireSaleItemsResult>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
                if (raced.PayloadHash != payloadHash)
                    return Result.Failure<FireSaleItemsResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));

                var replayResult = await BuildReplayResultAsync(raced.ResultId, requestId.Value, CancellationToken.None).ConfigureAwait(false);

                return Result.Success(replayResult);
            }
            finally
            {
                // The read-only transaction opened for the replay is always rolled back, whichever
                // branch returns.
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Every other exception, including database errors that are not idempotency conflicts,
            // is logged and rolled back, and the caller receives a generic retry message.
            _logger.LogError(ex, "{SaleId} adisyonunda marş verilemedi.", saleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<FireSaleItemsResult>(Error.Unexpected("Kalemler mutfağa gönderilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Rebuilds a fire result from tickets stored under this request id. Warnings are not stored,
    /// so the replay returns none, and PrintStatus is null.
    /// </summary>
    private async Task<FireSaleItemsResult> BuildReplayResultAsync(Guid saleId, Guid requestId, CancellationToken ct)
    {
        if (_tickets is null)
            return new FireSaleItemsResult(saleId, Array.Empty<Guid>(), Array.Empty<KitchenTicketSummary>(), Array.Empty<string>());

        var all = await _tickets.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
        var tickets = all
            .Where(t => t.AppendRequestId == requestId)
            .OrderBy(t => t.CourseNo.GetValueOrDefault())
            .ThenBy(t => t.OpenedAtUtc)
            .ThenBy(t => t.Number, StringComparer.Ordinal)
            .ToList();

        // Without a ticket item repository, or with no matching tickets, every ticket reports zero
        // items and no sale item ids are returned.
        var linkedItems = _ticketItems is null || tickets.Count == 0
            ? new List<KitchenTicketItem>()
            : (await _ticketItems.ListByTicketsAsync(tickets.Select(t => t.Id).ToArray(), ct).ConfigureAwait(false)).ToList();

        // Counts linked items per ticket. A ticket with no linked items gets 0 through the
        // TryGetValue fallback below.
        var byTicket = linkedItems.GroupBy(i => i.TicketId).ToDictionary(g => g.Key, g => g.Count());

        // The fired sale item ids are recovered from the ticket links, deduplicated in case one
        // sale item appears on several tickets.
        var ids = linkedItems.Select(i => i.SaleItemId).Distinct().ToList();
        return new FireSaleItemsResult(
            saleId,
            ids,
            tickets.Select(t => new KitchenTicketSummary(
                t.Id, t.Number, t.Station,
                t.Station.Equals("main", StringComparison.OrdinalIgnoreCase) ? "Mutfak" : t.Station,
                byTicket.TryGetValue(t.Id, out var count) ? count : 0,
                PrintStatus: null)).ToList(),
            Array.Empty<string>());
    }

    /// <summary>
    /// Shared exit for failures inside the transaction: it rolls back first, which also releases
    /// the sale lock, and then wraps the error.
    /// </summary>
    private async Task<Result<FireSaleItemsResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<FireSaleItemsResult>(error);
    }
}
