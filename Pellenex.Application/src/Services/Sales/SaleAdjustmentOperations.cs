using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Kitchen;
using Pellenex.Application.Services.Printing;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Printing;
using Pellenex.Domain.Sales;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Sipariş düzeltme/iptal adımlarının paylaştığı ortak bileşenler: stok iadesi, mutfak fişi
/// satırlarının kilitlenmesi ve güncellenmesi, mutfak iptal fişi kuyruğu. Adımlar kendi
/// transaction'ını veya outbox mesajını açmaz.
/// </summary>
internal static class SaleAdjustmentOperations
{
    /// <summary>
    /// Satıştan geri alınan miktarı stoğa iade eder (stok takibi olmayan ürünlerde atlanır) ve
    /// stok düzeyini yeniden hesaplar.
    /// </summary>
    public static async Task RestoreStockAsync(Sale sale, SaleItem item, decimal quantity,
        IStockMovementRepository movements, IStockLevelRepository levels,
        IClock clock, Guid? userId, CancellationToken ct)
    {
        // Products without stock tracking get neither a movement nor a level recompute.
        if (!StockPolicy.IsStockTracked(item.ProductId))
            return;

        // The returned quantity is booked as an incoming movement that references the sale.
        await movements.InsertAsync(new StockMovement
        {
            BranchId = sale.BranchId,
            ProductId = item.ProductId,
            WarehouseId = sale.WarehouseId,
            Type = StockMovementType.In,
            Quantity = quantity,
            RefDocumentType = RefDocumentType.Sale,
            RefDocumentId = sale.Id,
            OccurredAtUtc = clock.UtcNow,
            CreatedBy = userId,
            UpdatedBy = userId
        }, ct).ConfigureAwait(false);

        // This runs after the insert so the recompute counts the new movement.
        await levels.RecomputeAsync(sale.BranchId, item.ProductId, sale.WarehouseId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adisyonun mutfak fişlerini kimlik sırasıyla kilitler ve kilitlenebilen fişlerin satırlarını
    /// toplar. Kilit sırası fiş kimliğine göredir; eşzamanlı işlemler ters sırada kilit tutmaz.
    /// </summary>
    public static async Task<IReadOnlyList<KitchenTicketItem>> LockKitchenLinesAsync(Guid saleId,
        IKitchenTicketRepository tickets, IKitchenTicketItemRepository items, CancellationToken ct)
    {
        var headers = await tickets.ListBySaleAsync(saleId, ct).ConfigureAwait(false);

        var locked = new HashSet<Guid>();
        // Locks are taken in ascending ticket id order, so concurrent adjustments never hold
        // ticket locks in opposite orders.
        foreach (var header in headers.OrderBy(t => t.Id))
        {
            // A null result means the ticket could not be locked, so its lines are left out.
            if (await tickets.LockForUpdateAsync(header.Id, ct).ConfigureAwait(false) != null)
                locked.Add(header.Id);
        }

        var lines = new List<KitchenTicketItem>();
        // Lines come only from locked tickets, in the order the repository listed the headers.
        foreach (var header in headers.Where(h => locked.Contains(h.Id)))
            lines.AddRange(await items.ListByTicketAsync(header.Id, ct).ConfigureAwait(false));
        return lines;
    }

    /// <summary>
    /// Mutfak fişi satırlarının iptal edilen miktarını artırır ve fiş durumunu yeniden türetir.
    /// Tam iptalde veya iptal edilen miktar satır miktarına ulaştığında satır İptal işaretlenir;
    /// kapanmış fişlerin durumuna dokunulmaz.
    /// </summary>
    public static Task UpdateKitchenAsync(Guid saleId, Guid? saleItemId, decimal quantity, bool full,
        IKitchenTicketRepository tickets, IKitchenTicketItemRepository items, Guid? userId, CancellationToken ct)
        => UpdateKitchenAsync(saleId, saleItemId, quantity, full, null, null, tickets, items, userId, ct);

    /// <summary>
    /// Aynı düzeltme; iptal sebebi, zamanı ve iptal eden kullanıcı da satırlara işlenir.
    /// </summary>
    public static async Task UpdateKitchenAsync(Guid saleId, Guid? saleItemId, decimal quantity, bool full,
        string? voidReason, IClock? clock, IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items, Guid? userId, CancellationToken ct)
    {
        var headers = await tickets.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
        var remaining = quantity;
        foreach (var header in headers.OrderBy(t => t.Id))
        {
            var ticket = await tickets.LockForUpdateAsync(header.Id, ct).ConfigureAwait(false);
            if (ticket == null) continue;

            var lines = await items.ListByTicketAsync(ticket.Id, ct).ConfigureAwait(false);
            // Without a sale item id every line on the ticket is affected. Lines already cancelled
            // are always skipped.
            foreach (var t in lines.Where(i => (!saleItemId.HasValue || i.SaleItemId == saleItemId)
                                               && i.Status != KitchenItemStatus.Voided))
            {
                // A whole-order full void takes each line's own quantity. For a single item the
                // given quantity is spread over its matching lines; otherwise it is applied to
                // every matching line.
                if (saleItemId.HasValue && !full && remaining <= 0m) break;
                var toVoid = !saleItemId.HasValue && full ? t.Quantity : (saleItemId.HasValue && !full ? remaining : quantity);
                // The increase is capped at what remains, so VoidedQuantity does not pass
                // Quantity. Example: Quantity 3, VoidedQuantity 2, request 5 adds 1, giving 3.
                var applied = Math.Min(toVoid, Math.Max(0m, t.Quantity - t.VoidedQuantity));
                t.VoidedQuantity += applied;
                if (saleItemId.HasValue) remaining -= applied;
                t.VoidReason = voidReason;
                // The shorter overload passes null for reason and clock, so these fields are
                // overwritten with null.
                t.VoidedAtUtc = clock?.UtcNow;
                t.VoidedBy = userId;
                // With full, a line is cancelled even if part of its quantity was not voided.
                if (full || t.VoidedQuantity >= t.Quantity)
                    t.Status = KitchenItemStatus.Voided;
                t.UpdatedBy = userId;
                await items.UpdateAsync(t, ct).ConfigureAwait(false);
            }

            // Kapanmış fişin durumu yeniden türetilmez.
            if (ticket.ClosedAtUtc == null)
            {
                // For a single item, status is re-derived from all lines, including the ones just
                // changed. Without an item id the ticket is cancelled whatever full says.
                ticket.Status = saleItemId.HasValue
                    ? UpdateKitchenItemStatusService.ComputeTicketStatus(lines)
                    : KitchenTicketStatus.Cancelled;
                ticket.UpdatedBy = userId;
                await tickets.UpdateAsync(ticket, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// İptal edilen fiş satırları için mutfak iptal fişi yazdırma işi kuyruklar; etkin yazıcı
    /// yoksa iş NoPrinter durumuyla kaydedilir.
    /// </summary>
    public static async Task EnqueueKitchenVoidPrintJobsAsync(Guid saleId, Guid? saleItemId,
        Guid correlationId, string reason, string? actorName,
        IKitchenTicketRepository tickets, IKitchenTicketItemRepository items,
        IPrinterRepository printers, ITableRepository tables, IPrintJobRepository printJobs,
        PrintKitchenTicketService printer, IClock clock, CancellationToken ct,
        IKitchenStationRepository? stations = null)
    {
        var headers = await tickets.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
        foreach (var header in headers)
        {
            // Yalnız iptal edilmiş satırı olan fişler kilitlenir.
            if (saleItemId.HasValue)
            {
                // For a single item, lines are read before locking, so tickets without a voided
                // line for that item are never locked.
                var check = await items.ListByTicketAsync(header.Id, ct).ConfigureAwait(false);
                if (!check.Any(x => x.SaleItemId == saleItemId && x.VoidedQuantity > 0)) continue;
            }

            var ticket = await tickets.LockForUpdateAsync(header.Id, ct).ConfigureAwait(false);
            if (ticket == null) continue;

            // Lines are read again after the lock, because the earlier read happened without it.
            var lines = await items.ListByTicketAsync(ticket.Id, ct).ConfigureAwait(false);
            // Without a sale item id, every line with any voided quantity is printed, including
            // earlier voids.
            var voided = lines.Where(i => i.VoidedQuantity > 0
                                          && (!saleItemId.HasValue || i.SaleItemId == saleItemId)).ToList();
            if (voided.Count == 0) continue;

            string? tableName = ticket.TableId is { } tid
                ? (await tables.GetByIdAsync(tid, ct).ConfigureAwait(false))?.Name
                : null;
            // The ticket's station (by code, as the ticket was routed) chooses the printer; a code
            // with no active station, such as the virtual "main", uses the generic kitchen printer.
            var station = stations is null || string.IsNullOrWhiteSpace(ticket.Station) ? null
                : (await stations.ListByBranchAsync(ticket.BranchId, true, ct).ConfigureAwait(false))
                    .FirstOrDefault(s => string.Equals(s.Code, ticket.Station, StringComparison.OrdinalIgnoreCase));
            var kitchenPrinter = await printers.FindActiveKitchenPrinterForStationAsync(ticket.BranchId, station?.Id, ct)
                .ConfigureAwait(false);

            var payload = printer.BuildVoidPayload(kitchenPrinter, ticket, voided, tableName, reason,
                actorName, clock.UtcNow);
            // The job is due at once. Without an active printer it is still saved, with status
            // NoPrinter and a null printer id.
            await printJobs.InsertAsync(new PrintJob
            {
                BranchId = ticket.BranchId,
                Kind = "KitchenVoid",
                SourceId = ticket.Id,
                CorrelationId = correlationId,
                StationCode = ticket.Station,
                PrinterId = kitchenPrinter?.Id,
                Status = kitchenPrinter == null ? "NoPrinter" : "Queued",
                Payload = payload,
                NextAttemptAtUtc = clock.UtcNow
            }, ct).ConfigureAwait(false);
        }
    }
}
