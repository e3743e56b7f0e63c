/*
 * Turns a locked, open sale's unsent items into kitchen tickets. It drops items that were already
 * sent, are on hold, are system products or are combo headers, and can narrow the rest to a given
 * set of ids. It then attaches modifier text and gives each item a station, either from the router
 * or from one fallback station. Items are grouped by course and station, and each group becomes
 * one ticket with numbered lines. Each ticket then gets a printer lookup and, when configured, a
 * print job that stores the prebuilt payload. All returned tickets carry the same table or order
 * label.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Printing;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Sipariş kalemlerini mutfak istasyonlarına yönlendirip fiş oluşturur. Kalemleri önce kurs numarasına, sonra
/// istasyona göre gruplar; her grup için bir <see cref="KitchenTicket"/> + kalemleri üretir ve istasyonun
/// yazıcısı için baskı kaydı oluşturur.
/// </summary>
public sealed class KitchenTicketIssuer
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleItemRepository _saleItems;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _ticketItems;
    private readonly IPrinterRepository _printers;
    private readonly ITableRepository _tables;
    private readonly PrintKitchenTicketService _kitchenPrint;
    private readonly ITicketNumberGenerator _numbers;
    private readonly IClock _clock;
    private readonly IPrintJobRepository? _printJobs; // Null ise (ör. mevcut testler) baskı kaydı atlanır.
    /// <summary>
    /// When these optional dependencies are null, the matching step is skipped: no modifier text,
    /// the single fallback station instead of the router, and no kitchen-disabled check.
    /// </summary>
    private readonly ISaleItemModifierRepository? _itemModifiers;
    private readonly KitchenRouter? _router;
    private readonly IReportSettingsRepository? _reportSettings;
    private readonly ILogger<KitchenTicketIssuer> _logger;

    /// <summary>
    /// The last five parameters are optional so callers can omit them; a missing logger falls back
    /// to the null logger, so logging calls never need a null check.
    /// </summary>
    public KitchenTicketIssuer(
        IUnitOfWork uow,
        ISaleItemRepository saleItems,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository ticketItems,
        IPrinterRepository printers,
        ITableRepository tables,
        PrintKitchenTicketService kitchenPrint,
        ITicketNumberGenerator numbers,
        IClock clock,
        ISaleItemModifierRepository? itemModifiers = null,
        KitchenRouter? router = null,
        ILogger<KitchenTicketIssuer>? logger = null,
        IPrintJobRepository? printJobs = null,
        IReportSettingsRepository? reportSettings = null)
    {
        _uow = uow;
        _saleItems = saleItems;
        _tickets = tickets;
        _ticketItems = ticketItems;
        _printers = printers;
        _tables = tables;
        _kitchenPrint = kitchenPrint;
        _numbers = numbers;
        _clock = clock;
        _printJobs = printJobs;
        _itemModifiers = itemModifiers;
        _router = router;
        _reportSettings = reportSettings;
        _logger = logger ?? NullLogger<KitchenTicketIssuer>.Instance;
    }

    /// <summary>
    /// Fails with Conflict when the sale cannot go to the kitchen, and with Validation when nothing
    /// new is left to send; otherwise it inserts at least one ticket and returns every ticket
    /// created in this call.
    /// </summary>
    public async Task<Result<IssuedKitchenTickets>> IssuePendingAsync(
        Domain.Sales.Sale lockedSale,
        string? station,
        string? note,
        CancellationToken ct,
        Guid? appendRequestId = null,
        IReadOnlyCollection<Guid>? onlySaleItemIds = null) // Null => tüm gönderilmemiş kalemler.
    {
        _ = _uow.Transaction;

        if (lockedSale.Status != SaleStatus.Open || !lockedSale.RequiresKitchen)
            return Result.Failure<IssuedKitchenTickets>(Error.Conflict("Adisyon mutfağa gönderilemez."));

        var items = await _saleItems.ListBySaleAsync(lockedSale.Id, ct).ConfigureAwait(false);
        if (items.Count == 0)
            return Result.Failure<IssuedKitchenTickets>(Error.Validation("Mutfağa gönderilecek kalem yok."));

        // An item that is already on any earlier ticket line is skipped, so calling this again
        // sends only items added since the last send.
        var alreadySent = (await _ticketItems.ListSaleItemIdsBySaleAsync(lockedSale.Id, ct).ConfigureAwait(false)).ToHashSet();
        // Bekletilmiş (hold) kalemler ilk gönderimde mutfağa düşmez; serbest bırakılana kadar dışlanır (Svc-1). Kombo üst satırı (IsComboHeader) kendi mutfak fişi çıkarmaz, sadece bileşenler çıkar.
        // Hizmet bileşenleri (Paket/Servis, SystemProducts.Service) de mutfak fişine YAZILMAZ.
        var pending = items.Where(i => !alreadySent.Contains(i.Id)
            && !Pellenex.Domain.Sales.SaleItemPrepStates.IsHeld(i)
            && !SystemProducts.IsSystem(i.ProductId)
            && !i.IsComboHeader);
        // This filter only narrows the pending set: an id that was excluded above, or does not
        // belong to this sale, is silently ignored rather than sent.
        if (onlySaleItemIds is not null)
            pending = pending.Where(i => onlySaleItemIds.Contains(i.Id));
        var pendingList = pending.ToList();

        if (pendingList.Count == 0)
            return Result.Failure<IssuedKitchenTickets>(Error.Validation("Mutfağa gönderilecek yeni kalem yok."));

        // Modifier içeren kalemler için seçilen özelleştirmeler mutfak fişinde ayrıca görünsün — aksi halde
        // mutfak siparişin opsiyonlarını yalnızca satır metninden okumak zorunda kalır.
        var modifiersByItem = new Dictionary<Guid, List<SaleItemModifier>>();
        // Only items with a modifier signature are looked up; all other lines end up with null
        // ModifiersText.
        var kitchenFeedIds = pendingList.Where(i => i.ModifierSignature is not null).Select(i => i.Id).ToList();
        if (_itemModifiers is not null && kitchenFeedIds.Count > 0)
        {
            var modifiers = await _itemModifiers.ListBySaleItemIdsAsync(kitchenFeedIds, ct).ConfigureAwait(false);
            // Groups the flat modifier list by sale item so each ticket line can look up its own
            // selections below.
            modifiersByItem = modifiers.GroupBy(m => m.SaleItemId, m => m).ToDictionary(g => g.Key, g => g.ToList());
        }

        // Without a router every item goes to one synthetic station: a blank station gives code
        // "main" and name "Mutfak", and " bar " gives code and name "bar". A "main" in any case
        // keeps its trimmed text as code, with name "Mutfak".
        var routed = _router is null
            ? pendingList.Select(item => new RoutedKitchenItem(item, new KitchenStation
            {
                Code = string.IsNullOrWhiteSpace(station) ? "main" : station.Trim(),
                Name = string.IsNullOrWhiteSpace(station) || station.Trim().Equals("main", StringComparison.OrdinalIgnoreCase) ? "Mutfak" : station.Trim(),
                IsActive = true,
                IsDefault = true
            })).ToList()
            : (await _router.ResolveAsync(lockedSale.BranchId, pendingList, station, ct).ConfigureAwait(false)).ToList();

        // A sale with a table uses that table's name, which is null if the table is not found;
        // other sales use a label built from service type and order number.
        var tableName = default(string?);
        if (lockedSale.TableId is not null)
        {
            var table = await _tables.GetByIdAsync(lockedSale.TableId.Value, ct).ConfigureAwait(false);
            tableName = table?.Name;
        }
        else
        {
            tableName = SaleOrderLabels.KitchenHeader(lockedSale.ServiceType, lockedSale.OrderNo);
        }

        var issued = new List<IssuedKitchenTicket>();
        // There is one ticket per course and station Id. Tickets are ordered by course, with a
        // null course treated as 0, then by station SortOrder, then by code ignoring case. For
        // example, course 2 grill, course 1 grill and course 1 bar give two course 1 tickets
        // first, then the course 2 ticket.
        foreach (var group in routed
            .GroupBy(x => new { x.Item.CourseNo, StationId = x.Station.Id })
            .OrderBy(g => g.Key.CourseNo ?? 0)
            .ThenBy(g => g.First().Station.SortOrder)
            .ThenBy(g => g.First().Station.Code, StringComparer.OrdinalIgnoreCase))
        {
            // All entries in a group share one station Id, so the first entry's station stands for
            // the whole group.
            var stationInfo = group.First().Station;
            var ticket = new KitchenTicket
            {
                SaleId = lockedSale.Id,
                TableId = lockedSale.TableId,
                BranchId = lockedSale.BranchId,
                Number = _numbers.Next("K"),
                Station = stationInfo.Code,
                AppendRequestId = appendRequestId,
                CourseNo = group.Key.CourseNo,
                ServiceType = lockedSale.ServiceType,
                OrderNo = lockedSale.OrderNo,
                Status = KitchenTicketStatus.Open,
                OpenedAtUtc = _clock.UtcNow,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
            };
            // The ticket is inserted before its lines because each line stores ticket.Id as its
            // TicketId.
            await _tickets.InsertAsync(ticket, ct).ConfigureAwait(false);

            // Line numbers restart at 1 for each ticket and follow the order of items within the
            // group.
            var line = 1;
            var createdItems = new List<KitchenTicketItem>();
            foreach (var r in group)
            {
                var item = r.Item;
                var ticketItem = new KitchenTicketItem
                {
                    TicketId = ticket.Id,
                    SaleItemId = item.Id,
                    ProductId = item.ProductId,
                    ProductNameSnapshot = item.ProductNameSnapshot,
                    Quantity = item.Quantity,
                    Note = item.Note,
                    ModifiersText = modifiersByItem.TryGetValue(item.Id, out var mods) ? ModifierResolver.KitchenText(mods) : null,
                    Status = KitchenItemStatus.Pending,
                    LineNumber = line++,
                    SeatNo = item.SeatNo
                };
                await _ticketItems.InsertAsync(ticketItem, ct).ConfigureAwait(false);
                createdItems.Add(ticketItem);
            }

            // Mutfak/KDS yalnızca gerçek mutfak yazıcılarını alır; genel fiş/adisyon/kasa kategorileri buraya düşmez.
            var inlineStationId = stationInfo.Id == Guid.Empty ? (Guid?)null : stationInfo.Id;
            var kitchenPrinter = await _printers.FindActiveKitchenPrinterForStationAsync(lockedSale.BranchId, inlineStationId, ct).ConfigureAwait(false);

            // A missing printer only logs a warning; the ticket and its lines stay inserted, and a
            // print job can still be recorded with status "NoPrinter".
            if (kitchenPrinter is null)
            {
                _logger.LogWarning(
                    "{StationCode} istasyonu için aktif mutfak yazıcısı bulunamadı; fiş basılmayacak.",
                    stationInfo.Code);
            }

            Guid? printJobId = null;
            string? printStatus = null;
            // This is true only when the settings repository exists and the branch's effective
            // settings are found with KitchenDisabled set; missing settings count as enabled.
            var kitchenDisabled = _reportSettings is not null
                && (await _reportSettings.GetEffectiveAsync(lockedSale.BranchId, ct).ConfigureAwait(false))?.KitchenDisabled == true;
            // When no print job is recorded, printJobId and printStatus stay null in the result.
            if (_printJobs is not null && !kitchenDisabled)
            {
                // PrintJob basılacak baytı SON haliyle payload'a kaydetmeli.
                var payload = await _kitchenPrint.BuildPayloadAsync(kitchenPrinter, ticket, createdItems, tableName, 0, null, true, ct).ConfigureAwait(false);
                // The job is linked to the ticket through SourceId and to the sale through
                // CorrelationId, and its first attempt is due at once.
                var job = new PrintJob
                {
                    BranchId = lockedSale.BranchId,
                    Kind = "KitchenTicket",
                    SourceId = ticket.Id,
                    CorrelationId = lockedSale.Id,
                    StationCode = stationInfo.Code,
                    PrinterId = kitchenPrinter?.Id,
                    Status = kitchenPrinter is null ? "NoPrinter" : "Queued",
                    Payload = payload,
                    NextAttemptAtUtc = _clock.UtcNow
                };
                await _printJobs.InsertAsync(job, ct).ConfigureAwait(false);
                printJobId = job.Id;
                printStatus = job.Status;
            }

            // TableName is left null here and filled in for every entry after the loop.
            issued.Add(new IssuedKitchenTicket(ticket, createdItems, kitchenPrinter, null, stationInfo.Name, printJobId, printStatus));
        }

        // Tüm fişlere (her istasyon/kurs) masa/sipariş etiketini geçir.
        issued = issued.Select(x => x with { TableName = tableName }).ToList();
        return Result.Success(new IssuedKitchenTickets(issued));
    }
}

/// <summary>
/// One issued ticket with its inserted lines, the printer found (null if none), and the print job
/// Id and status, which are both null when no job was recorded.
/// </summary>
public sealed record IssuedKitchenTicket(
    KitchenTicket Ticket,
    IReadOnlyList<KitchenTicketItem> Items,
    Printer? Printer,
    string? TableName,
    string? StationName = null,
    Guid? PrintJobId = null,   // Domain.Printing.PrintJob.Id
    string? PrintStatus = null);
