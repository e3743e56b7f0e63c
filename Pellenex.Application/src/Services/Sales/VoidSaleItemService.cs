/*
 * Voids part or all of one sale line, and keeps the kitchen line, stock, bill-group shares,
 * service charge and sale totals in step, all inside one ReadCommitted unit of work. ExecuteAsync
 * validates its arguments before the transaction opens. It then resolves the reason, locks the
 * sale, replays an earlier result for a repeated request id, and runs a chain of guards that each
 * return an Error or null. Writes follow in a fixed order, ending with the adjustment record, the
 * idempotency record and the commit. Once the transaction is open, failures go through FailAsync,
 * which rolls back. A unique-key race on the request id is resolved by reading the winning record.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Fields are assigned only in the constructor, so all per-call state lives in ExecuteAsync locals.
/// Every write happens while _uow's transaction is open.
/// </summary>
public sealed class VoidSaleItemService
{
    /// <summary>
    /// Begun once per call and committed once at the end. Every failure path after BeginAsync rolls
    /// it back, either directly or through FailAsync.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _kitchenItems;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _levels;
    /// <summary>
    /// Supplies BranchId for the branch guard, UserId for actor and UpdatedBy stamps, and
    /// DisplayName for kitchen void print jobs.
    /// </summary>
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<VoidSaleItemService> _logger;

    /// <summary>
    /// Every dependency from here on is optional and may be null, because the constructor defaults
    /// them all to null.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;

    private readonly IAdjustmentReasonRepository? _reasons;
    private readonly ISaleItemAdjustmentRepository? _adjustments;
    private readonly IActionApprovalRepository? _approvals;
    private readonly IUserRepository? _users;
    /// <summary>
    /// Its presence changes behaviour. With a current user, a started item needs an explicit stock
    /// disposition and restocking it needs stock.adjust. Without one, the disposition defaults to
    /// Restock and DeniedOr keeps the original errors.
    /// </summary>
    private readonly ICurrentUser? _currentUser;
    private readonly IPrinterRepository? _printers;
    private readonly ITableRepository? _tables;
    private readonly IPrintJobRepository? _printJobs;
    private readonly Pellenex.Application.Services.Printing.PrintKitchenTicketService? _kitchenPrint;
    private readonly ITableVisitRepository? _visits;
    private readonly IBillGroupRepository? _billGroups;
    private readonly ISaleItemConsumptionRepository? _consumptions;
    private readonly ISaleDiscountRepository? _saleDiscounts;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly ServiceChargeSync? _serviceCharges;
    /// <summary>
    /// When null, settings stay null, so the kitchen counts as enabled and the skip-before-prep
    /// setting counts as off.
    /// </summary>
    private readonly IReportSettingsRepository? _reportSettings;
    private readonly IKitchenStationRepository? _stations;
    public VoidSaleItemService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository kitchenItems,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<VoidSaleItemService> logger,
        IIdempotencyStore? idempotency = null,
        IAdjustmentReasonRepository? reasons = null,
        ISaleItemAdjustmentRepository? adjustments = null,
        IActionApprovalRepository? approvals = null,
        IUserRepository? users = null,
        ICurrentUser? currentUser = null, IPrinterRepository? printers = null,
        ITableRepository? tables = null, IPrintJobRepository? printJobs = null, Pellenex.Application.Services.Printing.PrintKitchenTicketService? kitchenPrint = null, ITableVisitRepository? visits = null, IBillGroupRepository? billGroups = null, ISaleItemConsumptionRepository? consumptions = null, ISaleDiscountRepository? saleDiscounts = null, IFiscalTransactionRepository? fiscalTransactions = null, ServiceChargeSync? serviceCharges = null, IReportSettingsRepository? reportSettings = null, IKitchenStationRepository? stations = null)
    {
        _uow = uow; _sales = sales; _items = items; _tickets = tickets; _kitchenItems = kitchenItems; _movements = movements; _levels = levels; _session = session; _clock = clock; _logger = logger; _idempotency = idempotency; _reasons = reasons; _adjustments = adjustments; _approvals = approvals; _users = users; _currentUser = currentUser; _printers = printers; _tables = tables; _printJobs = printJobs; _kitchenPrint = kitchenPrint; _visits = visits; _billGroups = billGroups; _consumptions = consumptions; _saleDiscounts = saleDiscounts; _fiscalTransactions = fiscalTransactions; _serviceCharges = serviceCharges; _reportSettings = reportSettings; _stations = stations;
    }

    /// <summary>
    /// Kalemden quantity adet iptal eder; tamamı iptal edilen kalem silinir. Mutfak satırı, stok,
    /// hesap grubu payları ve toplamlar tek ReadCommitted transaksiyonda güncellenir.
    /// </summary>
    public async Task<Result<SaleAdjustmentResult>> ExecuteAsync(Guid saleId, Guid saleItemId, decimal quantity,
        string? reason = null, CancellationToken ct = default, Guid? requestId = null, string? reasonCode = null,
        string? reasonText = null, string? stockDisposition = null, string? approvalToken = null, bool discardWithoutVoidRecord = false)
    {
        // These checks run before BeginAsync, so they return without any rollback.
        if (quantity <= 0)
            return Result.Failure<SaleAdjustmentResult>(Error.Validation("İptal adedi sıfırdan büyük olmalı."));
        // A null requestId compares unequal to Guid.Empty, so only an explicit empty Guid fails
        // here; null simply turns idempotency off.
        if (requestId == Guid.Empty)
            return Result.Failure<SaleAdjustmentResult>(Error.Validation("İşlem kimliği boş olamaz."));
        // A request id without a store fails outright instead of running the void with no
        // duplicate protection.
        if (requestId.HasValue && _idempotency is null)
            return Result.Failure<SaleAdjustmentResult>(Error.Unexpected("İdempotency deposu hazır değil."));
        // The hash covers every argument except requestId and ct. A retry with the same id but,
        // say, a different quantity hashes differently and is reported as a conflict.
        var payloadHash = requestId is null ? null : IdempotencyHasher.Compute(new
            { saleId, saleItemId, quantity, reason, reasonCode, reasonText, stockDisposition, approvalToken, discardWithoutVoidRecord });

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The reason is resolved before the sale is loaded, so an invalid reason fails without
            // locking anything.
            var why = await SaleAdjustmentGuard.ResolveReasonAsync(_reasons!, "Void", reasonCode, reasonText, reason, ct).ConfigureAwait(false);
            if (why.IsFailure) return await FailAsync(why.Error, ct);
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            // Not-found, closed-sale and missing-item errors pass through DeniedOr. A caller whose
            // role lacks sale.void_item and who gave no approval token gets Forbidden instead.
            if (sale is null) return await FailAsync(DeniedOr(new Error("not_found", "Adisyon bulunamadı."), approvalToken), ct);
            // The replay check runs after the sale lock is taken. The replayed result pairs the
            // stored ResultId with the sale's current status.
            if (requestId is { } rid && await _idempotency!.TryGetAsync("sale.void_item", rid, ct).ConfigureAwait(false) is { } replay)
            {
                // Nothing has been written yet, so rolling back only releases the lock.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return replay.PayloadHash == payloadHash
                    ? Result.Success(new SaleAdjustmentResult(replay.ResultId, sale.Status))
                    : Result.Failure<SaleAdjustmentResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            }
            // The guards run in order: branch, open status, no active fiscal transaction, no
            // sale-level discount. The first non-null Error aborts the call.
            if (SaleBranchGuard.Check(sale, _session.BranchId) is { } forbidden) return await FailAsync(forbidden, ct);
            if (sale.Status != SaleStatus.Open) return await FailAsync(DeniedOr(Error.Conflict("Adisyon kapalı; iptal yapılamaz."), approvalToken), ct);
            if (await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, saleId, ct).ConfigureAwait(false) is { } fiscal) return await FailAsync(fiscal, ct);
            if (await SaleDiscountGuard.EnsureNoneAsync(_saleDiscounts, saleId, ct).ConfigureAwait(false) is { } discounted) return await FailAsync(discounted, ct);
            var item = await _items.GetByIdAsync(saleItemId, ct).ConfigureAwait(false);
            // The SaleId check rejects an item id that exists but belongs to another sale.
            if (item is null || item.SaleId != saleId) return await FailAsync(DeniedOr(new Error("not_found", "Adisyon kalemi bulunamadı."), approvalToken), ct);
            // System product lines are rejected whatever the quantity.
            if (SystemProducts.IsSystem(item.ProductId))
                return await FailAsync(Error.Conflict("Servis ücreti ve kuver satırı elle değiştirilemez; sunucu otomatik hesaplar. Kaldırmak için feragat kullanın."), ct);
            // Together with the check at the top, this bounds quantity to 0 < quantity <=
            // item.Quantity.
            if (quantity > item.Quantity) return await FailAsync(Error.Validation("İptal adedi kalem adedini aşamaz."), ct);
            if (await BillGroupGuard.EnsureItemMutableAsync(_billGroups!, saleId, saleItemId, ct).ConfigureAwait(false) is { } groupBlocked) return await FailAsync(groupBlocked, ct);
            // approval.Value is used later for ApprovedRole in the restock check, and for
            // ApprovedBy and ApprovalId on the adjustment record.
            var approval = await SaleAdjustmentGuard.AuthorizeAsync("sale.void_item", approvalToken, _session.UserId, _currentUser?.Role,
                why.Value, saleId, _approvals, _users, ct, _clock.UtcNow).ConfigureAwait(false);
            if (approval.IsFailure) return await FailAsync(approval.Error, ct);

            // Locks every kitchen line of the sale and then picks this item's line. kitchenLine is
            // null when the item has no kitchen line.
            var kitchenLine = (await SaleAdjustmentOperations.LockKitchenLinesAsync(saleId, _tickets, _kitchenItems, ct).ConfigureAwait(false))
                .FirstOrDefault(x => x.SaleItemId == saleItemId);
            var started = SaleAdjustmentGuard.PreparationStarted(kitchenLine!);
            // An explicit disposition is required only for interactive calls (current user
            // present) on items whose preparation has started.
            if (started && _currentUser is not null && string.IsNullOrWhiteSpace(stockDisposition))
                return await FailAsync(Error.Validation("Hazırlığı başlamış ürün için stok durumu seçilmelidir."), ct);
            // The compatibility flag is true only when there is no current user.
            var disposition = ResolveDisposition(stockDisposition, kitchenLine, _currentUser is null);
            // The match is case-sensitive after trimming, so a requested "restock" fails here.
            if (disposition is not ("Restock" or "Consumed" or "None")) return await FailAsync(Error.Validation("Geçersiz stok durumu."), ct);
            // Restocking a started, stock-affecting item needs stock.adjust from either the actor
            // or the approver. For example, an actor without it is allowed when the approved role
            // has it.
            if (disposition == "Restock" && started && _currentUser is not null && RestaurantStockConsumption.AffectsStock(item)
                && !HasStockAdjustment(_currentUser.Role, approval.Value.ApprovedRole))
                return await FailAsync(Error.Forbidden("Hazırlığı başlamış ürün yetkisiz stoğa geri alınamaz."), ct);

            // A held item skips stock reversal, and its adjustment records StockDisposition
            // "None".
            var held = SaleItemPrepStates.IsHeld(item);
            var before = item.Quantity;
            // Example: with before 3, quantity 3 means full, the amount is LineTotal and the item
            // is soft-deleted. Quantity 1 takes the amount from ReduceLine and the item is
            // updated. before is captured first and passed to the stock reversal alongside
            // quantity.
            var full = quantity == before;
            var amount = full ? item.LineTotal : SaleTotalsCalculator.ReduceLine(item, quantity);
            // Example: GrandTotal 100, PaidTotal 80 and amount 30 give 70 < 80, so the void is
            // rejected. A sale with nothing paid skips this check.
            if (sale.PaidTotal > 0 && sale.GrandTotal - amount < sale.PaidTotal)
                return await FailAsync(Error.Conflict("Ödenen tutarın altına düşüren düzeltme yapılamaz; önce iade gerekir."), ct);
            // Stock is returned only for Restock on a line that is not held. Consumed and None
            // move no stock.
            if (disposition == "Restock" && !held)
                await RestaurantStockConsumption.ReverseAsync(sale, item, quantity, before, _movements, _levels, _clock, _session.UserId, _consumptions!, ct).ConfigureAwait(false);
            item.UpdatedBy = _session.UserId;
            if (full) await _items.SoftDeleteAsync(item.Id, ct).ConfigureAwait(false);
            else await _items.UpdateAsync(item, ct).ConfigureAwait(false);
            // Open shares are dropped on a full void and recomputed on a partial one. A returned
            // Error rolls back everything written so far.
            var billReject = full
                ? await BillGroupGuard.DropOpenSharesAsync(_billGroups!, saleId, item, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false)
                : await BillGroupGuard.RecomputeOpenSharesAsync(_billGroups!, saleId, item, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (billReject is not null) return await FailAsync(billReject, ct);

            // The kitchen line is updated with the reason name whether or not printing happens
            // below.
            await SaleAdjustmentOperations.UpdateKitchenAsync(saleId, saleItemId, quantity, full, why.Value.Name, _clock,
                _tickets, _kitchenItems, _session.UserId, ct).ConfigureAwait(false);
            var settings = _reportSettings is null ? null : await _reportSettings.GetEffectiveAsync(sale.BranchId, ct).ConfigureAwait(false);
            var kitchenDisabled = settings?.KitchenDisabled ?? false;
            // Print jobs are queued only when all four print dependencies exist and the branch's
            // kitchen is not disabled. The label is "Name: Text", or just Name when the text is
            // blank.
            if (_printJobs is not null && _kitchenPrint is not null && _printers is not null && _tables is not null && !kitchenDisabled)
                await SaleAdjustmentOperations.EnqueueKitchenVoidPrintJobsAsync(saleId, saleItemId, saleItemId,
                    why.Value.Name + (string.IsNullOrWhiteSpace(why.Value.Text) ? string.Empty : ": " + why.Value.Text),
                    _session.DisplayName, _tickets, _kitchenItems, _printers, _tables, _printJobs, _kitchenPrint, _clock, ct, _stations).ConfigureAwait(false);

            // The service charge is synced before the totals, so the item list read next reflects
            // any change it makes.
            if (_serviceCharges is not null && await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false) is { } chargeError)
                return await FailAsync(chargeError, ct);
            // Totals are rebuilt from the full item list rather than by subtracting amount from
            // the old total.
            SaleTotalsCalculator.ApplyTotals(sale, await _items.ListBySaleAsync(saleId, ct).ConfigureAwait(false));
            sale.UpdatedBy = _session.UserId;
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            // Kayıt atlama, VoidSaleService'teki kuralla aynı: yalnız kuyrukta bekleyen, tutulmayan satır.
            var skipBeforePrep = !kitchenDisabled && (discardWithoutVoidRecord || (settings?.SkipBeforePrepVoidRecords ?? false));
            // The record is skipped only for a non-held line whose kitchen status is Pending while
            // skipping is on. A null kitchenLine gives a null status, which is not Pending, so the
            // record is still written.
            if (_adjustments is not null && (!skipBeforePrep || held || kitchenLine?.Status != KitchenItemStatus.Pending))
                await _adjustments.InsertAsync(new SaleItemAdjustment
                {
                    BranchId = sale.BranchId, SaleId = saleId, SaleItemId = saleItemId, KitchenTicketItemId = kitchenLine?.Id,
                    Kind = "Void", Quantity = quantity, Amount = Math.Max(0m, amount),
                    ReasonId = why.Value.Reason?.Id, ReasonCode = why.Value.Code, ReasonText = why.Value.Text,
                    KitchenStage = SaleAdjustmentGuard.Stage(kitchenLine!),
                    StockDisposition = RestaurantStockConsumption.AffectsStock(item) && !held ? disposition : "None",
                    ActorUserId = _session.UserId ?? Guid.Empty, ApprovedBy = approval.Value.ApprovedBy, ApprovalId = approval.Value.ApprovalId,
                    RequestId = requestId, CreatedBy = _session.UserId, UpdatedBy = _session.UserId
                }, ct).ConfigureAwait(false);

            // Written inside the same transaction, so the idempotency record persists only if the
            // void commits.
            if (requestId is { } okRid)
                await _idempotency!.RecordAsync("sale.void_item", okRid, payloadHash!, sale.Id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("{UserId} kullanıcısı {SaleId} adisyonundaki {SaleItemId} kaleminden {Quantity} adet iptal etti. Neden kodu: {ReasonCode}",
                _session.UserId, saleId, saleItemId, quantity, why.Value.Code);
            return Result.Success(new SaleAdjustmentResult(saleId, sale.Status));
        }
        catch (System.Data.Common.DbException ex) when (ex.SqlState == "23505" && requestId.HasValue && IdempotencyConstraint.IsViolation(ex))
        {
            // A unique violation on the idempotency key means a concurrent request with the same
            // id committed first. A short new transaction reads its record. CancellationToken.None
            // lets the cleanup finish even if ct was cancelled. The reported status is the
            // constant Open and is not read from the sale.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var winner = await _idempotency!.TryGetAsync("sale.void_item", requestId.Value, CancellationToken.None).ConfigureAwait(false);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // No winning record is found, so the duplicate cannot be confirmed either way.
            if (winner is null) return Result.Failure<SaleAdjustmentResult>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            return winner.PayloadHash == payloadHash
                ? Result.Success(new SaleAdjustmentResult(winner.ResultId, SaleStatus.Open))
                : Result.Failure<SaleAdjustmentResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
        }
        catch (Exception ex)
        {
            // Also catches DbExceptions that fail the filter above. The details are logged and a
            // generic error is returned after rollback.
            _logger.LogError(ex, "{SaleId} adisyonunda {SaleItemId} kalemi iptal edilemedi.", saleId, saleItemId);
            return await FailAsync(Error.Unexpected("Kalem iptal edilemedi. Lütfen yeniden deneyin."), ct);
        }
    }

    /// <summary>
    /// Swaps the given error for Forbidden only when a role is known, that role lacks
    /// sale.void_item, and no approval token was passed. With no current user, the original error
    /// is kept.
    /// </summary>
    private Error DeniedOr(Error error, string? approvalToken) =>
        _currentUser?.Role is not { } role
        || Capabilities.Has(role, "sale.void_item")
        || !string.IsNullOrWhiteSpace(approvalToken)
            ? error
            : Error.Forbidden("Bu işlem için yönetici onayı gerekir.");

    /// <summary>
    /// A non-blank request wins; it is trimmed but not checked against known values. Otherwise the
    /// line is restocked when there is no kitchen line, the line is still Pending (not started, as
    /// the sale void restocks it), or the compatibility flag is set. Any other kitchen status gives "None".
    /// </summary>
    private static string ResolveDisposition(string? requested, KitchenTicketItem? kitchenLine, bool compatibilityDefaultRestock) =>
        !string.IsNullOrWhiteSpace(requested)
            ? requested.Trim()
            : kitchenLine is null || kitchenLine.Status == KitchenItemStatus.Pending || compatibilityDefaultRestock
                ? "Restock"
                : "None";

    /// <summary>
    /// Either the acting user or the approver holding stock.adjust is enough. Because &amp;&amp;
    /// binds before ||, a null role only fails its own half.
    /// </summary>
    private static bool HasStockAdjustment(UserRole? actor, UserRole? approver)
    {
        // Example: a null actor with an approver that has stock.adjust gives true; both null gives
        // false.
        return actor is { } role && Capabilities.Has(role, "stock.adjust")
               || approver is { } candidate && Capabilities.Has(candidate, "stock.adjust");
    }

    /// <summary>
    /// Rolls back before reporting, so no partial writes from the void survive. If the rollback
    /// throws, that exception replaces the failure result.
    /// </summary>
    private async Task<Result<SaleAdjustmentResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<SaleAdjustmentResult>(error);
    }
}
