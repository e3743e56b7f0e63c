/*
 * Voids an open sale inside one ReadCommitted unit-of-work transaction. It validates the request
 * id and the caller's capability, resolves the reason, and locks the sale row. It then replays any
 * recorded idempotent result, and checks branch, status, fiscal state, payments, approval and bill
 * groups. Every sale line is soft-deleted, stock consumption is reversed when the disposition is
 * Restock, Void adjustment records are written, and kitchen lines and print jobs are updated. The
 * sale is then zeroed and marked Voided, loyalty is notified and the table visit is closed.
 * Failures roll back through FailAsync, and a duplicate-key race on the idempotency record is
 * resolved by reading the stored result.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Printing;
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

/// <summary>Adisyonu iptal eder; açık mutfak hattını iptal eder.</summary>
public sealed class VoidSaleService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _kitchenItems;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _levels;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<VoidSaleService> _logger;
    /// <summary>
    /// Dependencies from here on default to null in the constructor; the idempotency store becomes
    /// mandatory only when a request id is passed, and several other steps are skipped when their
    /// dependency is null.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly IAdjustmentReasonRepository? _reasons;
    private readonly ISaleItemAdjustmentRepository? _adjustments;
    private readonly IActionApprovalRepository? _approvals;
    private readonly IUserRepository? _users;
    private readonly ICurrentUser? _currentUser;
    private readonly IPrinterRepository? _printers;
    private readonly ITableRepository? _tables;
    private readonly IPrintJobRepository? _printJobs;
    private readonly PrintKitchenTicketService? _kitchenPrint;
    private readonly ITableVisitRepository? _visits;
    private readonly IBillGroupRepository? _billGroups;
    private readonly ISaleItemConsumptionRepository? _consumptions;
    private readonly LoyaltyLedgerHooks? _loyalty;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly IReportSettingsRepository? _reportSettings;
    private readonly IKitchenStationRepository? _stations;

    public VoidSaleService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository kitchenItems,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<VoidSaleService> logger,
        IIdempotencyStore? idempotency = null,
        IAdjustmentReasonRepository? reasons = null,
        ISaleItemAdjustmentRepository? adjustments = null,
        IActionApprovalRepository? approvals = null,
        IUserRepository? users = null,
        ICurrentUser? currentUser = null,
        IPrinterRepository? printers = null,
        ITableRepository? tables = null,
        IPrintJobRepository? printJobs = null,
        PrintKitchenTicketService? kitchenPrint = null,
        ITableVisitRepository? visits = null,
        IBillGroupRepository? billGroups = null,
        ISaleItemConsumptionRepository? consumptions = null,
        LoyaltyLedgerHooks? loyalty = null,
        IFiscalTransactionRepository? fiscalTransactions = null,
        IReportSettingsRepository? reportSettings = null,
        IKitchenStationRepository? stations = null)
    {
        this._unitOfWork = uow;
        this._sales = sales;
        this._items = items;
        this._tickets = tickets;
        this._kitchenItems = kitchenItems;
        this._movements = movements;
        this._levels = levels;
        this._session = session;
        this._clock = clock;
        this._logger = logger;
        this._idempotency = idempotency;
        this._reasons = reasons;
        this._adjustments = adjustments;
        this._approvals = approvals;
        this._users = users;
        this._currentUser = currentUser;
        this._printers = printers;
        this._tables = tables;
        this._printJobs = printJobs;
        this._kitchenPrint = kitchenPrint;
        this._visits = visits;
        this._billGroups = billGroups;
        this._consumptions = consumptions;
        this._loyalty = loyalty;
        this._fiscalTransactions = fiscalTransactions;
        this._reportSettings = reportSettings;
        this._stations = stations;
    }

    /// <summary>
    /// A non-null system context marks a system-initiated void: it bypasses the capability check,
    /// approval, and the disposition prompt, and supplies the branch used in the branch check.
    /// </summary>
    public async Task<Result<SaleAdjustmentResult>> ExecuteAsync(
        Guid saleId,
        string? reason = null,
        CancellationToken ct = default,
        Guid? requestId = null,
        string? reasonCode = null,
        string? reasonText = null,
        string? approvalToken = null,
        string? stockDisposition = null,
        SystemVoidContext? system = null)
    {
        // A null request id means no idempotency, but Guid.Empty is rejected so it can never be
        // stored as a real key.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<SaleAdjustmentResult>(
                Error.Validation("İşlem kimliği boş olamaz."));
        }

        if (requestId is not null && _idempotency is null)
        {
            return Result.Failure<SaleAdjustmentResult>(
                Error.Unexpected("İdempotency deposu hazır değil."));
        }

        // This is only an early reject for a known role lacking sale.void with no token; a null
        // current user or null role passes here and is judged later by AuthorizeAsync.
        if (system is null && _currentUser?.Role is { } actorRole
            && !Capabilities.Has(actorRole, "sale.void")
            && string.IsNullOrWhiteSpace(approvalToken))
        {
            return Result.Failure<SaleAdjustmentResult>(
                Error.Forbidden("Bu işlem için yönetici onayı gerekir."));
        }

        // The hash covers the sale id and every user-supplied argument but not the request id or
        // system context, so a retry with the same id and the same payload matches the stored
        // hash.
        var payloadHash = requestId is null
            ? null
            : IdempotencyHasher.Compute(new
            {
                SaleId = saleId,
                Reason = reason,
                ReasonCode = reasonCode,
                ReasonText = reasonText,
                ApprovalToken = approvalToken,
                StockDisposition = stockDisposition
            });

        // The transaction starts before any read, so every early exit below must go through
        // FailAsync to roll it back.
        await _unitOfWork.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var resolvedReason = await SaleAdjustmentGuard.ResolveReasonAsync(
                    _reasons, "Void", reasonCode, reasonText, reason, ct)
                .ConfigureAwait(false);
            if (resolvedReason.IsFailure)
            {
                return await FailAsync(resolvedReason.Error, ct);
            }

            // The sale row is locked before the idempotency lookup, so the replay check and the
            // later void work under the same lock for the rest of the transaction.
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                return await FailAsync(new Error("not_found", "Adisyon bulunamadı.", null), ct);
            }

            if (requestId is { } tt)
            {
                // Replay is checked before the status check: a retry of an already-applied void
                // would otherwise fail as "closed", but here it returns the stored result id with
                // the sale's current status.
                var replay = await _idempotency!
                    .TryGetAsync("sale.void", tt, ct)
                    .ConfigureAwait(false);
                if (replay is not null)
                {
                    // Rolled back directly rather than via FailAsync because this path can also
                    // return success.
                    await _unitOfWork.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(new SaleAdjustmentResult(replay.ResultId, sale.Status))
                        : Result.Failure<SaleAdjustmentResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            // A system context's branch takes precedence over the session branch.
            var branchDenied = SaleBranchGuard.Check(sale, system?.BranchId ?? _session.BranchId);
            if (branchDenied is not null)
            {
                return await FailAsync(branchDenied, ct);
            }
            // Only Open sales can be voided; a second void without a request id ends here with
            // Conflict.
            if (sale.Status != SaleStatus.Open)
            {
                return await FailAsync(Error.Conflict("Adisyon kapalı; iptal yapılamaz."), ct);
            }

            var fiscalDenied = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, saleId, ct)
                .ConfigureAwait(false);
            if (fiscalDenied is not null)
            {
                return await FailAsync(fiscalDenied, ct);
            }

            // Any payment above zero blocks the void, even a partial one.
            if (sale.PaidTotal > 0)
            {
                return await FailAsync(
                    Error.Conflict("Kısmi ödeme alınmış adisyon iptal edilemez; önce iade yapın."),
                    ct);
            }

            // System voids get an empty decision, so ApprovedBy, ApprovalId and ApprovedRole are
            // all null in the records below.
            var approval = system is null
                ? await SaleAdjustmentGuard.AuthorizeAsync("sale.void",
                        approvalToken, _session.UserId, _currentUser?.Role, resolvedReason.Value,
                        saleId, _approvals, _users, ct, _clock.UtcNow)
                    .ConfigureAwait(false)
                : Result.Success(new AdjustmentApprovalDecision(null, null, null));
            if (approval.IsFailure)
                return await FailAsync(approval.Error, ct);

            // Open bill groups for the sale are removed here; a non-null error aborts the void.
            var groupDenied = await BillGroupGuard.RemoveOpenGroupsAsync(
                    _billGroups, saleId, _session.UserId, ct)
                .ConfigureAwait(false);
            if (groupDenied is not null)
            {
                return await FailAsync(groupDenied, ct);
            }

            var lines = await _items.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            var kitchenLines = await SaleAdjustmentOperations.LockKitchenLinesAsync(
                    saleId, _tickets, _kitchenItems, ct)
                .ConfigureAwait(false);
            // Each sale line maps to the first locked kitchen line with its id, or null when none
            // exists; if several match, only the first is used.
            var kitchenByItem = new Dictionary<Guid, KitchenTicketItem?>();
            foreach (var item in lines)
            {
                kitchenByItem[item.Id] = kitchenLines
                    .FirstOrDefault(x => x.SaleItemId == item.Id);
            }

            var hasStartedPreparation = kitchenByItem.Values.Any(
                SaleAdjustmentGuard.PreparationStarted);
            // An interactive user must pick a stock disposition once any line has started
            // preparation; system voids and calls without a current user are exempt.
            if (system is null && _currentUser is not null && hasStartedPreparation
                && string.IsNullOrWhiteSpace(stockDisposition))
            {
                return await FailAsync(Error.Validation(
                    "Hazırlığı başlamış ürün için stok durumu seçilmelidir."), ct);
            }

            // Example: a system void with no disposition yields Consumed if preparation started,
            // else Restock. Otherwise ResolveDisposition trims the requested value or defaults it.
            // Values are then matched case-sensitively, so "restock" fails validation.
            var disposition = system is not null
                && string.IsNullOrWhiteSpace(stockDisposition)
                    ? (hasStartedPreparation ? "Consumed" : "Restock")
                    : ResolveDisposition(stockDisposition, hasStartedPreparation,
                        _currentUser is null);
            if (disposition is not ("Restock"
                or "Consumed"))
            {
                return await FailAsync(Error.Validation("Geçersiz stok durumu."), ct);
            }

            // Returning started items to stock needs stock.adjust on either the actor's role or
            // the approver's role, but only if at least one line affects stock.
            if (system is null && _currentUser is not null && hasStartedPreparation
                && disposition == "Restock")
            {
                var affectsStock = lines.Any(RestaurantStockConsumption.AffectsStock);
                if (affectsStock && !HasStockAdjustment(_currentUser.Role, approval.Value.ApprovedRole))
                {
                    return await FailAsync(Error.Forbidden(
                        "Hazırlığı başlamış ürün yetkisiz stoğa geri alınamaz."), ct);
                }
            }

            // The consumption ledger rows of non-held lines are locked before any reversal in the
            // loop below.
            if (disposition == "Restock" && _consumptions is not null)
            {
                await RestaurantStockConsumption.LockLedgerAsync(
                        lines.Where(l => !SaleItemPrepStates.IsHeld(l)), _consumptions, ct)
                    .ConfigureAwait(false);
            }

            // The request id is written only on the first adjustment record inserted; with three
            // recorded lines, the first gets it and the other two get null.
            var requestIdPending = true;
            var reportSettings = _reportSettings is null ? null
                : await _reportSettings.GetEffectiveAsync(sale.BranchId, ct).ConfigureAwait(false);
            var kitchenDisabled = reportSettings?.KitchenDisabled ?? false;
            // The skip-before-prep setting only has effect when the kitchen is enabled.
            var skipBeforePrep = !kitchenDisabled
                && (reportSettings?.SkipBeforePrepVoidRecords ?? false);

            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var item = lines[lineIndex];
                var kitchenLine = kitchenByItem[item.Id];
                // Every line is soft-deleted, whatever its disposition or kitchen state.
                await _items.SoftDeleteAsync(item.Id, ct).ConfigureAwait(false);

                // Tutulan satır restoranda tüketilmemiş; düşüsü yapılmadı.
                // Geri alınacak hareket yoktur.
                var heldLine = SaleItemPrepStates.IsHeld(item);
                if (disposition == "Restock" && !heldLine)
                {
                    // The full line quantity is reversed, so no partial restock happens here.
                    await RestaurantStockConsumption.ReverseAsync(
                            sale, item, item.Quantity, item.Quantity,
                            _movements, _levels, _clock, _session.UserId, _consumptions, ct)
                        .ConfigureAwait(false);
                }

                // A record is skipped for system products, and also when skip-before-prep is on
                // and a non-held line's kitchen line is still Pending. A line with no kitchen line
                // still gets a record, since null differs from Pending.
                if (_adjustments is not null && !SystemProducts.IsSystem(item.ProductId)
                    && (!skipBeforePrep || heldLine
                        || kitchenLine?.Status != KitchenItemStatus.Pending))
                {
                    var requestIdToStore = requestIdPending ? requestId : null;
                    requestIdPending = false;
                    // The amount is clamped at zero, so a negative line total is recorded as 0.
                    // Lines that do not affect stock, or that are held, record disposition None. A
                    // missing session user is stored as Guid.Empty.
                    await _adjustments.InsertAsync(new SaleItemAdjustment
                    {
                        BranchId = sale.BranchId,
                        SaleId = saleId,
                        SaleItemId = item.Id,
                        KitchenTicketItemId = kitchenLine?.Id,
                        Kind = "Void",
                        Quantity = item.Quantity,
                        Amount = Math.Max(0m, item.LineTotal),
                        ReasonId = resolvedReason.Value.Reason?.Id,
                        ReasonCode = resolvedReason.Value.Code,
                        ReasonText = resolvedReason.Value.Text,
                        KitchenStage = SaleAdjustmentGuard.Stage(kitchenLine),
                        StockDisposition = RestaurantStockConsumption.AffectsStock(item)
                                && !heldLine
                            ? disposition : "None",
                        ActorUserId = _session.UserId ?? Guid.Empty,
                        ApprovedBy = approval.Value.ApprovedBy,
                        ApprovalId = approval.Value.ApprovalId,
                        RequestId = requestIdToStore,
                        CreatedBy = _session.UserId,
                        UpdatedBy = _session.UserId
                    }, ct).ConfigureAwait(false);
                }
            }

            // Kitchen lines are updated once for the whole sale after all sale lines are deleted,
            // carrying the resolved reason name.
            await SaleAdjustmentOperations.UpdateKitchenAsync(saleId, null, 0m, true,
                resolvedReason.Value.Name, _clock, _tickets, _kitchenItems, _session.UserId, ct)
                .ConfigureAwait(false);

            // Void tickets are queued only when all four print dependencies exist and the kitchen
            // is not disabled. The reason text is appended after ": ", as in "Wrong order: table
            // 4", when it is present.
            if (_printJobs is not null && _kitchenPrint is not null && _printers is not null && _tables is not null
                && !kitchenDisabled)
            {
                await SaleAdjustmentOperations.EnqueueKitchenVoidPrintJobsAsync(
                        saleId, null, saleId,
                        resolvedReason.Value.Name + (string.IsNullOrWhiteSpace(resolvedReason.Value.Text)
                            ? string.Empty : ": " + resolvedReason.Value.Text),
                        _session.DisplayName, _tickets, _kitchenItems, _printers, _tables, _printJobs, _kitchenPrint, _clock, ct, _stations)
                    .ConfigureAwait(false);
            }

            // Totals are recomputed from an empty line list before the status changes to Voided.
            SaleTotalsCalculator.ApplyTotals(sale, []);
            sale.Status = SaleStatus.Voided;
            sale.ClosedAtUtc = _clock.UtcNow;
            sale.UpdatedBy = _session.UserId;
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            if (_loyalty is not null)
                await _loyalty.OnSaleVoidedAsync(sale, ct).ConfigureAwait(false);

            await TableVisitLifecycle.CloseForSaleAsync(
                    _visits, sale.Id, _session.UserId, _clock.UtcNow, ct)
                .ConfigureAwait(false);

            // The idempotency record is written last, inside the same transaction, so it commits
            // together with the void; a duplicate key here lands in the first catch.
            if (requestId is { } storeRequest)
            {
                await _idempotency!.RecordAsync("sale.void",
                        storeRequest, payloadHash!, sale.Id, ct, null)
                    .ConfigureAwait(false);
            }

            // Logging happens only after commit, so a logged void is always a committed one.
            await _unitOfWork.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "{UserId} kullanıcısı {SaleId} adisyonunu iptal etti; neden kodu: {ReasonCode}",
                _session.UserId, saleId, resolvedReason.Value.Code);
            return Result.Success(new SaleAdjustmentResult(saleId, sale.Status));
        }
        catch (DbException ex) when (
            ex.SqlState == "23505"
            && requestId.HasValue
            && IdempotencyConstraint.IsViolation(ex))
        {
            // SQLSTATE 23505 is a unique violation; with a request id it means a concurrent
            // request recorded the same key first. A fresh transaction reads that record, and
            // CancellationToken.None keeps this cleanup from being cancelled.
            await _unitOfWork.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _unitOfWork.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var replay = await _idempotency!.TryGetAsync(
                "sale.void",
                    requestId.Value, CancellationToken.None)
                .ConfigureAwait(false);
            await _unitOfWork.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The key conflicted, yet no record is readable, so the outcome cannot be confirmed.
            if (replay is null)
            {
                return Result.Failure<SaleAdjustmentResult>(
                    Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }

            // A matching hash reports Voided and the stored result id; a different payload under
            // the same id is a Conflict.
            return replay.PayloadHash == payloadHash
                ? Result.Success(new SaleAdjustmentResult(replay.ResultId, SaleStatus.Voided))
                : Result.Failure<SaleAdjustmentResult>(
                    Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
        }
        catch (Exception ex)
        {
            // Any other error is logged and rolled back, and the caller sees a generic retryable
            // failure.
            _logger.LogError(ex, "{SaleId} adisyonu iptal edilemedi.", saleId);
            return await FailAsync(
                Error.Unexpected("Adisyon iptal edilemedi. Lütfen yeniden deneyin."), ct);
        }
    }

    /// <summary>
    /// Every failure path after BeginAsync uses this to roll back before returning the error.
    /// </summary>
    private async Task<Result<SaleAdjustmentResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _unitOfWork.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<SaleAdjustmentResult>(error);
    }

    /// <summary>
    /// A non-blank request is trimmed and returned unvalidated. A blank request yields empty, which
    /// the caller rejects, when preparation started and the compatibility default is off. Otherwise
    /// it yields Restock, for example when there is no current user.
    /// </summary>
    private static string ResolveDisposition(
        string? requested,
        bool hasStartedPreparation,
        bool compatibilityDefaultRestock)
    {
        return !string.IsNullOrWhiteSpace(requested)
            ? requested!.Trim()
            : hasStartedPreparation && !compatibilityDefaultRestock
                ? string.Empty
                : "Restock";
    }

    /// <summary>
    /// Either role alone is enough, and a null role counts as lacking stock.adjust.
    /// </summary>
    private static bool HasStockAdjustment(UserRole? actor, UserRole? approver) =>
        actor is { } actorRole && Capabilities.Has(actorRole, "stock.adjust")
        || approver is { } approverRole && Capabilities.Has(approverRole, "stock.adjust");
}
