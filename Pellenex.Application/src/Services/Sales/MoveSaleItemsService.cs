/*
 * Moves whole or partial lines from an open table sale to another table's open sale, or to a new
 * sale opened on an empty table, all inside one unit-of-work transaction. ExecuteAsync validates
 * the input and checks for an idempotent replay before and after locking the sales. It then runs
 * branch, fiscal, discount, combo, system-product, bill-group and payment guards before moving or
 * splitting lines, copying modifiers onto split lines and relocating kitchen tickets through
 * RelocateKitchenAsync. Finally it resyncs service charges, recomputes totals on both sales and
 * soft-deletes an emptied source. Every early exit goes through FailAsync or
 * ReplayAndRollbackAsync, so the transaction is rolled back; only the success path records the
 * request id and commits.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Application.Services.Tables;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Kalem taşıma: bir veya birden çok satırı kaynak adisyondan hedef masa adisyonuna aktarır.
/// Hedef masa boşsa yeni bir masa adisyonu açılır; aksi hâlde mevcut açık adisyona eklenir.
/// Adedi bölünen satırlar için hedefte yeni bir satır üretilir; ödemeler taşınmaz. Kaynak
/// adisyonun tüm kalemleri taşınırsa kaynak kapanır ve masa ziyareti sonlandırılır.
/// </summary>
public sealed class MoveSaleItemsService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly ITableRepository _tables;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _ticketItems;
    private readonly ISaleItemTransferRepository _transfer;
    private readonly IPaymentRepository _payments;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ISaleNumberGenerator _saleNumbers;
    private readonly ITicketNumberGenerator _ticketNumbers;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<MoveSaleItemsService> _logger;
    /// <summary>
    /// The dependencies from here down are optional and default to null. _idempotency must be
    /// present whenever a request id is supplied, and Validate enforces that, which is why
    /// ExecuteAsync dereferences it with the null-forgiving operator.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly ITableVisitRepository? _visits;
    private readonly IBillGroupRepository? _billGroups;
    private readonly ISaleItemModifierRepository? _itemModifiers;
    private readonly ISaleDiscountRepository? _saleDiscounts;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly ServiceChargeSync? _serviceCharges;
    public MoveSaleItemsService(IUnitOfWork uow, ISaleRepository sales, ISaleItemRepository items, ITableRepository tables, IKitchenTicketRepository tickets, IKitchenTicketItemRepository ticketItems, ISaleItemTransferRepository transfer, IPaymentRepository payments, ICashSessionRepository cashSessions, ISaleNumberGenerator saleNumbers, ITicketNumberGenerator ticketNumbers, IPosSession session, IClock clock, ILogger<MoveSaleItemsService> logger, IIdempotencyStore? idempotency = null, ITableVisitRepository? visits = null, IBillGroupRepository? billGroups = null, ISaleItemModifierRepository? itemModifiers = null, ISaleDiscountRepository? saleDiscounts = null, IFiscalTransactionRepository? fiscalTransactions = null, ServiceChargeSync? serviceCharges = null) { _uow = uow; _sales = sales; _items = items; _tables = tables; _tickets = tickets; _ticketItems = ticketItems; _transfer = transfer; _payments = payments; _cashSessions = cashSessions; _saleNumbers = saleNumbers; _ticketNumbers = ticketNumbers; _session = session; _clock = clock; _logger = logger; _idempotency = idempotency; _visits = visits; _billGroups = billGroups; _itemModifiers = itemModifiers; _saleDiscounts = saleDiscounts; _fiscalTransactions = fiscalTransactions; _serviceCharges = serviceCharges; }

    /// <summary>
    /// Key under which idempotency records are stored and looked up. Changing it would leave
    /// previously recorded request ids unreachable for replay.
    /// </summary>
    public const string Operation = "sale.move_items";
    // Ödenmiş hesap grubuna ait kalem taşınamaz. Kullanıcı önce grup payı ödemesini ters
    // çevirmeli; böylece muhasebe izi (ödeme + ters işlem) korunur.

    /// <summary>Ödenmiş hesap grubu kalemi taşıma denemesi.</summary>
    public const string PaidGroupItemMessage = "Ödenmiş hesap grubundaki kalem taşınamaz; önce ters işlem gerekir.";
    /// <summary>Taşıma sonrası kaynak adisyon tutarı alınmış ödemenin altına düşerse ödemeler taşınmaz; ödeme önce iade/tahsis edilmelidir.</summary>
    public const string PaymentsDoNotMoveMessage = "Ödemeler taşınmaz; önce iade/tahsis yapın. Taşıma sonrası adisyon tutarı alınmış ödemenin altına düşer.";

    /// <summary>
    /// Returned when, after the move, no non-system line would stay on a source that has payments
    /// or a positive paid total.
    /// </summary>
    public const string PaidSourceEmptyMessage = "Ödemesi olan adisyonun tüm kalemleri taşınamaz; ödemeler taşınmaz. Önce iade/tahsis yapın.";

    /// <summary>
    /// ComboPartMoveMessage covers a component picked without its header; ComboPartialMoveMessage
    /// covers a header picked with less than its full quantity.
    /// </summary>
    public const string ComboPartMoveMessage = "Kombo bileşeni tek başına taşınamaz; kombonun tamamını taşıyın.";
    public const string ComboPartialMoveMessage = "Kombo kısmen taşınamaz; tamamı taşınır.";
    public const string CrossWarehouseMessage = "Farklı şube veya depodaki adisyona kalem taşınamaz.";

    /// <summary>
    /// Para-kontrolü toleransı (0,005): kalan kalem toplamı ile alınmış ödeme karşılaştırılırken
    /// yuvarlama farkını karşılar.
    /// </summary>
    public static readonly decimal Tolerance = 0.005m;

    /// <summary>
    /// Exactly one of targetTableId and targetSaleId must be set. Each line names a source sale
    /// item and the quantity to move, and requestId makes the call replayable. The result carries
    /// the source and target ids, the target's table, whether the source was closed and whether the
    /// target was newly created.
    /// </summary>
    public async Task<Result<MoveSaleItemsResult>> ExecuteAsync(
        Guid sourceSaleId,
        Guid? targetTableId,
        Guid? targetSaleId,
        IReadOnlyList<MoveSaleItemLine> lines,
        Guid? requestId = null,
        CancellationToken ct = default)
    {
        // Holds the fiscal guard's result for an existing target sale; it is assigned only in the
        // branch that runs when a target was locked.
        Error? fiscalTarget;
        // Validation runs before any transaction starts, so rejected input never opens the unit of
        // work.
        Error? invalid = Validate(sourceSaleId, targetTableId, targetSaleId, lines, requestId);
        if (invalid is not null) return Result.Failure<MoveSaleItemsResult>(invalid);

        // The hash is taken over the caller's own line list, before combo expansion reassigns
        // lines. A replay that uses the same request id with different content is then rejected in
        // ReplayAndRollbackAsync.
        string? payloadHash = requestId is null
            ? null
            : IdempotencyHasher.Compute(new
            {
                sourceSaleId,
                targetTableId,
                targetSaleId,
                lines
            });
        // From here on, every return except the final success rolls this transaction back, and
        // every exception is caught below.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // Aynı istek kimliğiyle ikinci deneme artık var olan adisyonu tekrar değiştirmeden yanıt verir.
            if (requestId is Guid idempotencyKey)
            {
                // This first lookup happens before any row lock is taken, so a finished request
                // replays without waiting on locks.
                var replay = await _idempotency!.TryGetAsync(Operation, idempotencyKey, ct).ConfigureAwait(false);
                if (replay is not null) return await ReplayAndRollbackAsync(
                    replay, payloadHash!, sourceSaleId, ct).ConfigureAwait(false);
            }

            // With a direct sale id, existingTargetId is that id. With a table, it becomes the
            // open sale on the table's primary table, or null when that table is empty.
            Guid? resolvedTableId = null;
            Guid? existingTargetId = targetSaleId;
            if (targetTableId is Guid requestedTable)
            {
                var table = await _tables.GetByIdAsync(requestedTable, ct).ConfigureAwait(false);
                // The table is read outside any lock; the resolved sale is checked again after
                // locking.
                if (table is null) return await FailAsync(new Error("not_found", "Hedef masa bulunamadı."), ct).ConfigureAwait(false);
                if (!table.IsActive) return await FailAsync(Error.Conflict("Hedef masa pasif."), ct).ConfigureAwait(false);
                // Bileşen masa seçilse de hedef, primer masanın açık adisyonudur.
                resolvedTableId = await TableVisitLifecycle.ResolvePrimaryTableAsync(_visits, requestedTable, ct).ConfigureAwait(false);
                // Null here means the primary table has no open sale, and a new sale is created
                // for it later.
                existingTargetId = (await _sales.FindOpenByTableAsync(resolvedTableId.Value, ct).ConfigureAwait(false))?.Id;
            }

            Sale? target = null;
            Sale? source;
            // Two sales are locked only for a distinct existing target. An id equal to the source
            // falls through to the single lock and is rejected below with "already on this sale".
            if (existingTargetId is Guid targetId && targetId != sourceSaleId)
            {
                // The two mutation boundaries are acquired in a stable order to avoid transfer deadlocks.
                var firstId = targetId.CompareTo(sourceSaleId) < 0 ? targetId : sourceSaleId;
                var secondId = firstId == targetId ? sourceSaleId : targetId;
                var first = await _sales.LockForUpdateAsync(firstId, ct).ConfigureAwait(false);
                var second = await _sales.LockForUpdateAsync(secondId, ct).ConfigureAwait(false);
                // Maps the lock results back to their roles; either result may be null if the row
                // was not found.
                source = firstId == sourceSaleId ? first : second;
                target = firstId == targetId ? first : second;
            }
            else
            {
                // target stays null on this path. Either no open target exists yet, or the target
                // equals the source and is rejected further down.
                source = await _sales.LockForUpdateAsync(sourceSaleId, ct).ConfigureAwait(false);
            }

            // The check is repeated once the locks are held, so a same-id request that completed
            // while this call waited is replayed rather than applied a second time.
            if (requestId is Guid lockedRequestId)
            {
                var replay = await _idempotency!.TryGetAsync(Operation, lockedRequestId, ct).ConfigureAwait(false);
                if (replay is not null) return await ReplayAndRollbackAsync(
                    replay, payloadHash!, sourceSaleId, ct).ConfigureAwait(false);
            }

            if (source is null) return await FailAsync(new Error("not_found", "Adisyon bulunamadı."), ct).ConfigureAwait(false);
            // Both sales must belong to the session's branch; the source is checked first.
            var sourceBranchError = SaleBranchGuard.Check(source, _session.BranchId);
            if (sourceBranchError is not null) return await FailAsync(sourceBranchError, ct).ConfigureAwait(false);
            if (target is not null)
            {
                var targetBranchError = SaleBranchGuard.Check(target, _session.BranchId);
                if (targetBranchError is not null) return await FailAsync(targetBranchError, ct).ConfigureAwait(false);
            }
            // Only an open source can give up lines; closed or otherwise finished sales are
            // refused.
            if (source.Status != SaleStatus.Open) return await FailAsync(Error.Conflict("Yalnız açık adisyondan kalem taşınabilir."), ct).ConfigureAwait(false);

            // A sale with an active fiscal transaction must not be restructured.
            var fiscalSource = await Fiscal.FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, source.Id, ct).ConfigureAwait(false);
            // An active fiscal transaction on either sale blocks the move; the source is checked
            // before the target.
            if (fiscalSource is not null) return await FailAsync(fiscalSource, ct).ConfigureAwait(false);
            if (target is not null)
            {
                fiscalTarget = await Fiscal.FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, target.Id, ct).ConfigureAwait(false);
                if (fiscalTarget is not null) return await FailAsync(fiscalTarget, ct).ConfigureAwait(false);
            }

            // Moves are limited to table sales, so a sale with no table is refused here.
            if (source.TableId is null)
                return await FailAsync(Error.Conflict("Masasız siparişte kalem taşıma yapılamaz."), ct).ConfigureAwait(false);
            // This catches the table path, where the target table's open sale turns out to be the
            // source itself. Validate only catches a directly supplied sale id equal to the
            // source.
            if (existingTargetId is not null && existingTargetId.Value == sourceSaleId)
                return await FailAsync(Error.Validation("Kalemler zaten bu adisyonda."), ct).ConfigureAwait(false);

            if (existingTargetId is not null)
            {
                // A null target after locking means different things by path. With a direct sale
                // id, the sale does not exist. With a table, the open sale vanished between lookup
                // and lock, so the caller is told to retry.
                if (target is null) return await FailAsync(resolvedTableId is null ? new Error("not_found", "Hedef adisyon bulunamadı.") : Error.Conflict("Hedef masa eşzamanlı değişti; yeniden deneyin."), ct).ConfigureAwait(false);
                if (target.Status != SaleStatus.Open) return await FailAsync(Error.Conflict("Hedef adisyon açık değil."), ct).ConfigureAwait(false);
                if (target.TableId is null)
                    return await FailAsync(Error.Conflict("Kalemler yalnız bir masa adisyonuna taşınabilir."), ct).ConfigureAwait(false);
                // After locking, the target must still sit on the resolved primary table;
                // otherwise the table changed concurrently.
                if (resolvedTableId is not null && target.TableId != resolvedTableId)
                    return await FailAsync(Error.Conflict("Hedef masa eşzamanlı değişti; yeniden deneyin."), ct).ConfigureAwait(false);
                // Branch and warehouse must both match, so stock and accounting stay within one
                // location.
                if (target.BranchId != source.BranchId || target.WarehouseId != source.WarehouseId)
                    return await FailAsync(Error.Conflict(CrossWarehouseMessage), ct).ConfigureAwait(false);
            }
            else
            {
                // Boş masa → yeni adisyon; masa kaynakla aynı şubede olmalıdır.
                var resolvedTable = await _tables.GetByIdAsync(resolvedTableId!.Value, ct).ConfigureAwait(false);
                // Reaching this else means no existing target. Because a direct sale id would have
                // set existingTargetId, this path arises only from a table, so resolvedTableId has
                // a value. Only the branch is compared here, because the new sale takes its
                // warehouse from the source.
                if (resolvedTable is null || resolvedTable.BranchId != source.BranchId)
                    return await FailAsync(Error.Conflict(CrossWarehouseMessage), ct).ConfigureAwait(false);
            }

            // İskontlu adisyondan kalem taşıma iskonto hesabını bozar; kaynak ya da hedef
            // iskontluysa reddedilir (önce iskonto kaldırılır). Hedef boş masaysa iskonto yoktur,
            // kural atlanır.
            var sourceDiscount = await SaleDiscountGuard.EnsureNoneAsync(_saleDiscounts, source.Id, ct).ConfigureAwait(false);
            // The source's discount is checked first; the target is checked only when it already
            // exists.
            if (sourceDiscount is not null) return await FailAsync(sourceDiscount, ct).ConfigureAwait(false);
            if (target is not null)
            {
                var targetDiscount = await SaleDiscountGuard.EnsureNoneAsync(_saleDiscounts, target.Id, ct).ConfigureAwait(false);
                if (targetDiscount is not null) return await FailAsync(targetDiscount, ct).ConfigureAwait(false);
            }

            // Items are read after the locks are held. sourceActiveIds keeps the ids present
            // before any move, and RelocateKitchenAsync uses them to decide whether a ticket moves
            // whole.
            var sourceList = await _items.ListBySaleAsync(source.Id, ct).ConfigureAwait(false);
            var sourceItems = sourceList.ToDictionary(i => i.Id);
            var sourceActiveIds = sourceItems.Keys.ToHashSet();
            // Kombo bütünlüğü: bir bileşen yalnız ebeveyniyle birlikte taşınabilir; ebeveyn tam
            // seçiliyken bileşenler otomatik dahil edilir.
            var expanded = new List<MoveSaleItemLine>(lines);
            // The loop walks the caller's lines, not the expanded list. Unknown ids are skipped
            // here and rejected by the next loop. Example: header H with quantity 2 has components
            // C1 and C2, each with quantity 2, and the caller sends H 2 and C1 1. C1 1 is removed,
            // then C1 2 and C2 2 are appended, so the components always move whole with their
            // header.
            foreach (var l in lines)
            {
                if (!sourceItems.TryGetValue(l.SaleItemId, out var picked)) continue;
                if (picked.ComboParentId is Guid parentId)
                {
                    // A component is accepted only if its parent id appears in the caller's lines.
                    // A partial header is refused on the next check anyway.
                    if (!lines.Any(x => x.SaleItemId == parentId))
                        return await FailAsync(Error.Conflict(ComboPartMoveMessage), ct).ConfigureAwait(false);
                }
                if (!picked.IsComboHeader) continue;
                if (l.Quantity != picked.Quantity)
                    return await FailAsync(Error.Conflict(ComboPartialMoveMessage), ct).ConfigureAwait(false);
                // Drops any component lines the caller supplied for this header, so each component
                // appears once in the expanded list at full quantity.
                expanded.RemoveAll(x => sourceItems.TryGetValue(x.SaleItemId, out var ex) && ex.ComboParentId == picked.Id);
                expanded.AddRange(sourceItems.Values
                    .Where(i => i.ComboParentId == picked.Id)
                    .Select(i => new MoveSaleItemLine(i.Id, i.Quantity)));
            }
            // From here on, lines means the expanded list, and the log message reports its count.
            lines = expanded;
            foreach (var l in lines)
            {
                // Every expanded line must name an item currently on the source sale.
                if (!sourceItems.TryGetValue(l.SaleItemId, out var picked)) return await FailAsync(new Error("not_found", "Adisyon kalemi bulunamadı."), ct).ConfigureAwait(false);
                // Servis ücreti/kuver satırı elle taşınamaz; sunucu kendisi hesaplar.
                if (Shared.SystemProducts.IsSystem(picked.ProductId))
                    return await FailAsync(Error.Conflict("Servis ücreti ve kuver satırı elle değiştirilemez; sunucu otomatik hesaplar. Kaldırmak için feragat kullanın."), ct).ConfigureAwait(false);
                // A quantity equal to the item's quantity is a full move; a smaller one becomes a
                // split.
                if (l.Quantity > picked.Quantity) return await FailAsync(Error.Validation("Taşınan adet kalem adedini aşamaz."), ct).ConfigureAwait(false);
                // Paid group slice cannot be moved to another table.
                var paidGroupError = await BillGroupGuard.EnsureItemMutableAsync(_billGroups, source.Id, picked.Id, ct).ConfigureAwait(false);
                // Whatever error the bill-group guard returns, the caller sees
                // PaidGroupItemMessage.
                if (paidGroupError is not null) return await FailAsync(Error.Conflict(PaidGroupItemMessage), ct).ConfigureAwait(false);
            }

            // Tam taşınan kalemler olduğu gibi aktarılır; adedi bölünenlerde taşınan pay için
            // yeni bir satır üretilir (SaleTotalsCalculator.SplitLine).
            var fullIds = new HashSet<Guid>();
            // splits maps each source item id to the SaleItem that SplitLine built for the moved
            // share.
            var splits = new Dictionary<Guid, SaleItem>();
            foreach (var l in lines)
            {
                var item = sourceItems[l.SaleItemId];
                // Example: an item with quantity 3 and a move of 3 goes to fullIds; a move of 1
                // produces a split.
                if (l.Quantity == item.Quantity) { fullIds.Add(item.Id); continue; }
                splits[item.Id] = SaleTotalsCalculator.SplitLine(item, l.Quantity);
            }
            // Split items stay on the source, so remaining holds every item except those moved in
            // full.
            var remaining = sourceItems.Values.Where(i => !fullIds.Contains(i.Id)).ToList();

            // Ödemeler taşınmaz: ödemesi olan kaynak boşaltılamaz ve kalan kalemler alınmış
            // ödemeyi karşılamalıdır.
            var sourcePayments = await _payments.ListBySaleAsync(source.Id, ct).ConfigureAwait(false);
            // The source counts as paid if its paid total is positive or any payment row exists,
            // even one whose total is zero.
            bool sourceHasPaid = source.PaidTotal > 0 || sourcePayments.Count > 0;
            var nonSystemRemaining = remaining.Where(i => !Shared.SystemProducts.IsSystem(i.ProductId)).ToList();
            // Service-charge and cover lines are ignored here because they are recomputed. A
            // source left holding only such lines counts as empty.
            if (nonSystemRemaining.Count == 0 && sourceHasPaid)
                return await FailAsync(Error.Conflict(PaidSourceEmptyMessage), ct).ConfigureAwait(false);
            if (source.PaidTotal > 0)
            {
                // The sum includes system lines. Example: with a paid total of 100, remaining
                // lines of 99.996 pass, since 100 ≤ 100.001. Remaining lines of 99.99 fail, since
                // 100 > 99.995.
                decimal remainingActiveTotal = remaining.Sum(i => i.LineTotal);
                if (source.PaidTotal > remainingActiveTotal + Tolerance)
                    return await FailAsync(Error.Conflict(PaymentsDoNotMoveMessage), ct).ConfigureAwait(false);
            }

            // One actor and one timestamp are used for every row this move writes.
            var actor = _session.UserId;
            var now = _clock.UtcNow;
            // The guard sees each moved source item. Any error rolls the whole transaction back,
            // shares dropped for earlier lines included.
            foreach (var l in lines)
            {
                // Divide (Split): party not yet collected → shares of the chosen
                // quantities are dropped; collected → the whole move is rejected.
                var shareError = await BillGroupGuard.DropOpenSharesAsync(
                    _billGroups, source.Id, sourceItems[l.SaleItemId], actor, now, ct).ConfigureAwait(false);
                if (shareError is not null) return await FailAsync(shareError, ct).ConfigureAwait(false);
            }

            var targetCreated = false;
            // target is still null only on the empty-table path. The new sale takes the source's
            // branch and warehouse and the resolved primary table. If another sale opens on that
            // table at the same time, the OpenTableConflictException catch returns a retry
            // conflict.
            if (target is null)
            {
                target = await RestaurantSaleFactory.CreateAsync(_saleNumbers, _cashSessions, _session, _clock,
                    source.BranchId, source.WarehouseId, resolvedTableId, null,
                    "DineIn", ct).ConfigureAwait(false);
                await _sales.InsertAsync(target, ct).ConfigureAwait(false);
                // The new target adopts the table's visit.
                await TableVisitLifecycle.AttachSaleAsync(_visits, target, actor, now, ct).ConfigureAwait(false);
                targetCreated = true;
            }

            var targetLines = await _items.ListBySaleAsync(target.Id, ct).ConfigureAwait(false);
            int nextLine = targetLines.Count == 0 ? 1 : targetLines.Max(i => i.LineNumber) + 1;
            var splitIdsByOrigin = new Dictionary<Guid, Guid>();
            foreach (var l in lines)
            {
                var item = sourceItems[l.SaleItemId];
                if (fullIds.Contains(item.Id))
                {
                    // Kalem tüm satır alanlarıyla olduğu gibi hedefe aktarılır.
                    await _transfer.MoveSaleItemAsync(item.Id, target.Id, nextLine++, actor, ct).ConfigureAwait(false);
                    continue;
                }

                // Kaynak satır kalan adediyle yerinde kalır.
                item.UpdatedBy = actor;
                // The source row is persisted with the acting user before its split counterpart is
                // inserted.
                await _items.UpdateAsync(item, ct).ConfigureAwait(false);

                var split = splits[item.Id];
                // The split row gets a fresh id on the target and copies the source item's
                // pricing, kitchen, course and recipe fields one by one.
                split.Id = Guid.NewGuid();
                split.SaleId = target.Id;
                split.LineNumber = nextLine++;
                split.BarcodeUsed = item.BarcodeUsed;
                split.BaseUnitPrice = item.BaseUnitPrice;
                split.ModifierSignature = item.ModifierSignature;
                split.SeatNo = item.SeatNo;
                split.PrepState = item.PrepState;
                split.CourseNo = item.CourseNo;
                split.HeldAtUtc = item.HeldAtUtc;
                split.FiredAtUtc = item.FiredAtUtc;
                split.FiredBy = item.FiredBy;
                split.ConsumptionPolicy = item.ConsumptionPolicy;
                split.RecipeId = item.RecipeId;
                split.ListUnitPrice = item.ListUnitPrice;
                split.PriceOverridden = item.PriceOverridden;
                // Trace through a chain of moves to the original line.
                split.SplitFromSaleItemId = item.SplitFromSaleItemId ?? item.Id;
                split.CreatedBy = actor;
                split.UpdatedBy = actor;
                await _items.InsertAsync(split, ct).ConfigureAwait(false);
                // Maps the source item id to its new split id. The kitchen relocation uses this to
                // attach moved kitchen lines to the new sale line.
                splitIdsByOrigin[item.Id] = split.Id;

                // Opsiyon satırları tüketim anlık görüntüsüyle birlikte yeni satıra kopyalanır.
                if (_itemModifiers is not null && item.ModifierSignature is not null)
                {
                    var modifierRows = await _itemModifiers.ListBySaleItemIdsAsync(new[] { item.Id }, ct).ConfigureAwait(false);
                    foreach (var row in modifierRows)
                        await _itemModifiers.InsertAsync(new SaleItemModifier
                        {
                            Id = Guid.NewGuid(),
                            SaleItemId = split.Id,
                            GroupId = row.GroupId,
                            OptionId = row.OptionId,
                            GroupNameSnapshot = row.GroupNameSnapshot,
                            OptionNameSnapshot = row.OptionNameSnapshot,
                            PriceDelta = row.PriceDelta,
                            IsPortion = row.IsPortion,
                            SortOrder = row.SortOrder,
                            ConsumptionSnapshot = row.ConsumptionSnapshot,
                            CreatedBy = actor,
                            UpdatedBy = actor
                        }, ct).ConfigureAwait(false);
                }
            }

            // Kitchen tickets: only tickets holding a moved line relocate, fully or as
            // a continuation; untouched tickets stay with the source sale.
            await RelocateKitchenAsync(
                source, target, sourceActiveIds, fullIds,
                splits.ToDictionary(kv => kv.Key, kv => (splitIdsByOrigin[kv.Key], kv.Value.Quantity)),
                actor, ct).ConfigureAwait(false);

            // Servis ücreti/kuver satırları toplamlar hesaplanmadan önce hedef ve kaynakta
            // yeniden uzlaştırılır.
            if (_serviceCharges is not null)
            {
                // The target is reconciled before the source, and an error from either one fails
                // and rolls back the whole move.
                var err = await _serviceCharges.EnsureAsync(target, ct).ConfigureAwait(false);
                if (err is not null) return await FailAsync(err, ct).ConfigureAwait(false);
                err = await _serviceCharges.EnsureAsync(source, ct).ConfigureAwait(false);
                if (err is not null) return await FailAsync(err, ct).ConfigureAwait(false);
            }

            // Totals are recomputed from items reloaded after every write, so they include any
            // service lines that EnsureAsync changed.
            var targetAll = await _items.ListBySaleAsync(target.Id, ct).ConfigureAwait(false);
            SaleTotalsCalculator.ApplyTotals(target, targetAll);
            target.UpdatedBy = actor;
            await _sales.UpdateAsync(target, ct).ConfigureAwait(false);

            var sourceAll = await _items.ListBySaleAsync(source.Id, ct).ConfigureAwait(false);
            SaleTotalsCalculator.ApplyTotals(source, sourceAll);
            source.UpdatedBy = actor;
            await _sales.UpdateAsync(source, ct).ConfigureAwait(false);

            // The source closes only when no items of any kind remain, system lines included. Its
            // table visit is then closed with the reason "merged" and the sale is soft-deleted.
            bool sourceClosed = sourceAll.Count == 0;
            if (sourceClosed)
            {
                await TableVisitLifecycle.CloseForSaleAsync(_visits, source.Id, "merged", actor, now, ct).ConfigureAwait(false);
                await _sales.SoftDeleteAsync(source.Id, ct).ConfigureAwait(false);
            }

            // The record stores the target id as its result and is written inside the same
            // transaction, so it commits together with the move.
            if (requestId is Guid resultRequestId)
                await _idempotency!.RecordAsync(Operation, resultRequestId, payloadHash!, target.Id, ct, actor).ConfigureAwait(false);

            // This is the only commit; every other path ends in a rollback.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("{UserId} kullanıcısı {SourceSaleId} adisyonundan {Count} kalemi {TargetSaleId} adisyonuna taşıdı (kaynak kapandı: {Closed}).",
                actor, source.Id, lines.Count, target.Id, sourceClosed);
            // targetCreated is true only when the empty-table path created the target sale.
            return Result.Success(new MoveSaleItemsResult(source.Id, target.Id, target.TableId, sourceClosed, targetCreated));
        }
        catch (OpenTableConflictException)
        {
            // Rollbacks pass CancellationToken.None, so a cancelled request cannot skip the
            // rollback.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<MoveSaleItemsResult>(Error.Conflict("Hedef masa eşzamanlı açıldı; yeniden deneyin."));
        }
        catch (System.Data.Common.DbException ex) when (requestId is not null
            && ex.SqlState == "23505"
            && IdempotencyConstraint.IsViolation(ex))
        {
            // Aynı istek iki eşzamanlı işlemde: biri önce commit eder. Kaybeden kendi işlemini
            // geri alır; kayıtlı sonuç varsa replay edilir.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A fresh transaction is opened so the lookup can see the record committed by the
            // concurrent winner.
            await _uow.BeginAsync(ct: CancellationToken.None).ConfigureAwait(false);
            var existing = await _idempotency!.TryGetAsync(Operation, requestId.Value, CancellationToken.None).ConfigureAwait(false);
            // If no record is found even after the conflict, the request is reported as
            // unverifiable rather than retried.
            if (existing is null)
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<MoveSaleItemsResult>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }
            // The replay rolls back this second, read-only transaction.
            return await ReplayAndRollbackAsync(existing, payloadHash!, sourceSaleId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the source id, rolled back and reported as a
            // generic retryable failure.
            _logger.LogError(ex, "Kalem taşıma başarısız: {SourceSaleId}", sourceSaleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<MoveSaleItemsResult>(Error.Unexpected("Kalemler taşınamadı. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Runs without a transaction or any database access and returns the first rule broken, or null
    /// when the input is acceptable.
    /// </summary>
    private Error? Validate(Guid sourceSaleId, Guid? targetTableId, Guid? targetSaleId, IReadOnlyList<MoveSaleItemLine> lines, Guid? requestId)
    {
        // A null request id is allowed; Guid.Empty is refused.
        if (requestId == Guid.Empty) return Error.Validation("İşlem kimliği boş olamaz.");
        if (requestId is not null && _idempotency is null) return Error.Unexpected("İdempotency deposu hazır değil.");
        if (_session.UserId is null) return Error.Validation("Aktif kullanıcı yok.");
        // Fails when both targets are null or both are set, so exactly one must be chosen.
        if (targetTableId is null == targetSaleId is null) return Error.Validation("Hedef masa ya da hedef adisyondan yalnız biri seçilmelidir.");
        if (targetTableId == Guid.Empty || targetSaleId == Guid.Empty) return Error.Validation("Hedef boş olamaz.");
        // Only catches a direct sale id equal to the source; the table path is caught after
        // locking.
        if (targetSaleId == sourceSaleId) return Error.Validation("Kalemler zaten bu adisyonda.");
        if (lines.Count == 0) return Error.Validation("Taşınacak kalem seçilmedi.");
        // Duplicates are checked on the caller's list; combo expansion later de-duplicates
        // components itself.
        if (lines.Select(l => l.SaleItemId).Distinct().Count() != lines.Count)
            return Error.Validation("Aynı kalem birden çok kez seçilemez.");
        // Quantities must be positive and pass QuantityRules.HasValidScale.
        if (lines.Any(l => l.Quantity <= 0 || !QuantityRules.HasValidScale(l.Quantity)))
            return Error.Validation("Taşınan adet sıfırdan büyük olmalı ve en fazla 4 ondalık basamak içermelidir.");
        return null;
    }

    /// <summary>Fişleri taşınan kalemlere göre taşır: fişteki tüm aktif satırlar tam taşınıyorsa
    /// fiş de gider; aksi hâlde taşınan satırlar hedefte açılan devir fişine alınır.</summary>
    private async Task RelocateKitchenAsync(Sale source, Sale target, HashSet<Guid> sourceActiveIds, HashSet<Guid> fullIds, Dictionary<Guid, (Guid OriginId, decimal Quantity)> splits, Guid? actor, CancellationToken ct)
    {
        // movedIds covers full and split moves. toTake tracks how much of each split is still to
        // be placed on kitchen lines, and is shared across all tickets.
        var movedIds = fullIds.Concat(splits.Keys).ToHashSet();
        var toTake = splits.ToDictionary(kv => kv.Key, kv => kv.Value.Quantity);
        string? noteLabel = null;
        // Tickets are processed and locked in Id order, one at a time.
        foreach (var t in (await _tickets.ListBySaleAsync(source.Id, ct).ConfigureAwait(false)).OrderBy(t => t.Id))
        {
            var ticket = await _tickets.LockForUpdateAsync(t.Id, ct).ConfigureAwait(false);
            // A ticket that cannot be locked is skipped.
            if (ticket is null) continue;
            var lines = await _ticketItems.ListByTicketAsync(ticket.Id, ct).ConfigureAwait(false);
            var relevant = lines.Where(l => movedIds.Contains(l.SaleItemId)).OrderBy(l => l.LineNumber).ToList();
            if (relevant.Count == 0) continue;

            // Fişteki taşınan satırların hepsi tam taşınıyor ve fişteki her aktif kaynak satırı
            // da tam taşınıyorsa fiş bütünüyle devrolur.
            bool wholesale = relevant.All(l => fullIds.Contains(l.SaleItemId))
                && lines.Where(l => sourceActiveIds.Contains(l.SaleItemId)).All(l => fullIds.Contains(l.SaleItemId));
            if (wholesale)
            {
                // A ticket that moves whole keeps its id, number and lines; only its sale and
                // table change.
                ticket.SaleId = target.Id;
                ticket.TableId = target.TableId;
                ticket.UpdatedBy = actor;
                await _tickets.UpdateAsync(ticket, ct).ConfigureAwait(false);
                continue;
            }

            // Fişin yalnız bir kısmı taşınıyor: taşınan satırlar hedefte açılan devir fişine alınır.
            noteLabel ??= await ServiceMoveLabelAsync(source, target, ct).ConfigureAwait(false);
            // The continuation copies the original's station, course, service type, status and
            // times, gets a new number, and links back through MovedFromTicketId.
            var continuation = new KitchenTicket
            {
                BranchId = ticket.BranchId,
                SaleId = target.Id,
                TableId = target.TableId,
                Number = _ticketNumbers.Next("K"),
                Station = ticket.Station,
                CourseNo = ticket.CourseNo,
                ServiceType = ticket.ServiceType,
                Status = ticket.Status,
                OpenedAtUtc = ticket.OpenedAtUtc,
                ClosedAtUtc = ticket.ClosedAtUtc,
                Note = noteLabel + " (fiş " + ticket.Number + ")",
                MovedFromTicketId = ticket.Id,
                CreatedBy = actor,
                UpdatedBy = actor
            };
            await _tickets.InsertAsync(continuation, ct).ConfigureAwait(false);
            int lineNo = 1;
            foreach (var line in relevant)
            {
                if (fullIds.Contains(line.SaleItemId))
                {
                    // A fully moved line keeps its sale item id, because a full move keeps the
                    // item's id.
                    await _transfer.MoveKitchenItemAsync(line.Id, continuation.Id, lineNo++, actor, ct: ct).ConfigureAwait(false);
                    continue;
                }
                // Taşınan adet, fişteki açık satırlara dolana dek dağıtılır.
                var remaining = toTake[line.SaleItemId];
                var open = line.Quantity - line.VoidedQuantity;
                if (remaining <= 0 || open <= 0 || line.Status == KitchenItemStatus.Voided) continue;
                var take = Math.Min(remaining, open);
                // Taşınan mutfak satırı hesaptaki yeni satıra bağlanır.
                var newId = splits[line.SaleItemId].OriginId;
                // A line moves unchanged only if all of it is taken and none of it is voided;
                // otherwise only the taken quantity is split off.
                if (take == line.Quantity && line.VoidedQuantity == 0)
                    await _transfer.MoveKitchenItemAsync(line.Id, continuation.Id, lineNo++, actor, newId, ct).ConfigureAwait(false);
                else
                    await _transfer.SplitKitchenItemAsync(line.Id, take, continuation.Id, newId, lineNo++, actor, ct).ConfigureAwait(false);
                toTake[line.SaleItemId] = remaining - take;
            }
            // Both tickets' statuses are recomputed after lines have left one and arrived on the
            // other.
            await RecomputeStatusAsync(ticket, actor, ct).ConfigureAwait(false);
            await RecomputeStatusAsync(continuation, actor, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reloads the ticket's lines, derives the status from them through ComputeTicketStatus, and
    /// saves the ticket with the acting user.
    /// </summary>
    private async Task RecomputeStatusAsync(KitchenTicket ticket, Guid? actor, CancellationToken ct)
    {
        var lines = await _ticketItems.ListByTicketAsync(ticket.Id, ct).ConfigureAwait(false);
        // A cancelled ticket keeps its status, and a ticket with no lines keeps its current one.
        if (lines.Count > 0 && ticket.Status != KitchenTicketStatus.Cancelled)
            ticket.Status = Application.Services.Kitchen.UpdateKitchenItemStatusService.ComputeTicketStatus(lines);
        ticket.UpdatedBy = actor;
        await _tickets.UpdateAsync(ticket, ct).ConfigureAwait(false);
    }

    /// <summary>Devir fişi notu: "Servis yeri değişti: B7 → B9".</summary>
    private async Task<string> ServiceMoveLabelAsync(Sale source, Sale target, CancellationToken ct)
    {
        // A table that has no id or cannot be found shows as "?" in the label.
        var from = source.TableId is Guid f ? await _tables.GetByIdAsync(f, ct).ConfigureAwait(false) : null;
        var to = target.TableId is Guid t ? await _tables.GetByIdAsync(t, ct).ConfigureAwait(false) : null;
        return "Servis yeri değişti: " + (from?.Code ?? "?") + " → " + (to?.Code ?? "?");
    }

    /// <summary>
    /// Builds the replayed result from the stored record, and always rolls back the current
    /// transaction, even when the lookups throw.
    /// </summary>
    private async Task<Result<MoveSaleItemsResult>> ReplayAndRollbackAsync(
        IdempotencyRecord replay,
        string payloadHash,
        Guid sourceSaleId,
        CancellationToken ct)
    {
        try
        {
            // A hash mismatch means the same request id came with a different payload, so it is
            // refused instead of replayed.
            if (replay.PayloadHash != payloadHash)
                return Result.Failure<MoveSaleItemsResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));

            // The sales are reread so the result can report the target's table and whether the
            // source is no longer open. A source that cannot be read counts as closed, and
            // targetCreated is always false on replay.
            var target = await _sales.GetByIdAsync(replay.ResultId, ct).ConfigureAwait(false);
            var source = await _sales.GetByIdAsync(sourceSaleId, ct).ConfigureAwait(false);
            return Result.Success(new MoveSaleItemsResult(
                sourceSaleId,
                replay.ResultId,
                target?.TableId,
                source is null || source.Status != SaleStatus.Open,
                false));
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rolls back with the caller's token and wraps the error as a failed result.
    /// </summary>
    private async Task<Result<MoveSaleItemsResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<MoveSaleItemsResult>(error);
    }
}
