/*
 * Creates take-away and delivery orders, reads them for the branch queue, and moves their
 * fulfillment status separately from the sale's payment status. Each operation opens a
 * ReadCommitted unit-of-work transaction. Writes take the sale through LockForUpdateAsync, check
 * it with CheckOrder, and then either roll back through FailAsync or write through ApplyAsync and
 * commit; pure reads roll back. When a request id is given, status changes are stored in the
 * idempotency store under StatusOperation, so a repeated request returns the stored outcome, and a
 * unique-key race (SQLSTATE 23505) is settled by re-reading that record. Cancellation needs three
 * steps because VoidSaleService runs its own transaction: a locked pre-check, the void, then a
 * second locked transaction that writes Cancelled.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Paket / teslimat siparişlerinin ayrı yaşam döngüsü. Satış çekirdeğinden (<c>Sale.Status</c>) bağımsız
/// olarak <c>FulfillmentStatus</c> hareket ettirilir:
/// <para>
/// • <c>TakeAway</c> için <c>Preparing → Ready → Completed</c>, teslimat için <c>Preparing → Ready → OutForDelivery → Completed</c>.<br/>
/// • <c>Cancelled</c> kapanmamış her adımdan, yalnız tahsilatsız siparişte erişilir; iptal <see cref="VoidSaleService"/> ile yapılır.<br/>
/// • <c>Completed</c> yalnız <c>Sale.Status = Done</c> iken: sipariş tahsil edilmeden kapatılamaz. <c>Ready</c> geçişi ön ödemeli
/// sipariş tahsil edilmemişse de çalışır; ancak yanıt bir <see cref="PrepaidNotCollectedWarning"/> uyarısı taşır.
/// </para>
/// </summary>
public sealed class SaleOrderService
{
    /// <summary>
    /// Operation key for idempotency records of UpdateStatusAsync, including its cancel path;
    /// AssignCourierAsync and CancelByPlatformAsync store no record under it.
    /// </summary>
    public const string StatusOperation = "sale.order_status";
    /// <summary>
    /// Unlike the messages below, this one never fails a request; it is only added to the success
    /// result's warning list.
    /// </summary>
    public const string PrepaidNotCollectedWarning = "Ön ödemeli sipariş henüz tahsil edilmedi";
    public const string CompletedRequiresPaymentMessage = "Tahsilat tamamlanmadan teslim tamamlanamaz";
    public const string CourierOnlyDeliveryMessage = "Kurye yalnız paket (teslimat) siparişine atanır.";
    public const string CourierStageMessage = "Kurye yalnız teslim edilmemiş, iptal olmamış siparişe atanır.";
    public const string CourierNotFoundMessage = "Kurye bulunamadı ya da pasif.";
    public const string PaidCancelMessage = "Tahsilatı alınmış sipariş iptal edilemez; önce iade yapın.";

    private readonly IUnitOfWork uow;
    private readonly ISaleRepository sales;
    private readonly ISaleOrderRepository orders;
    private readonly OpenOrAppendSaleService appender;
    private readonly VoidSaleService voider;
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ILogger<SaleOrderService> logger;
    /// <summary>
    /// Optional; UpdateStatusAsync rejects any request id when it is null, and ApplyAsync and
    /// TryReplayAsync dereference it with ! on the strength of that guard.
    /// </summary>
    private readonly IIdempotencyStore? idempotency;
    /// <summary>
    /// Optional; when null, IsActiveCourierAsync returns false, so every courier assignment fails
    /// with CourierNotFoundMessage.
    /// </summary>
    private readonly ICourierRepository? couriers;

    public SaleOrderService(
        IUnitOfWork uow, ISaleRepository sales, ISaleOrderRepository orders,
        OpenOrAppendSaleService appender, VoidSaleService voider, IPosSession session, IClock clock,
        ILogger<SaleOrderService> logger, IIdempotencyStore? idempotency = null, ICourierRepository? couriers = null)
    {
        this.uow = uow;
        this.sales = sales;
        this.orders = orders;
        this.appender = appender;
        this.voider = voider;
        this.session = session;
        this.clock = clock;
        this.logger = logger;
        this.idempotency = idempotency;
        this.couriers = couriers;
    }

    /// <summary>Sipariş fişi yarat (<c>TakeAway</c> / <c>Delivery</c>).</summary>
    public async Task<Result<SaleOrderCreateResult>> CreateAsync(
        SaleOrderSpec order, IReadOnlyList<CartLineDto> lines, string? station, string? note, Guid? requestId, string menuHash,
        bool hold, CancellationToken ct = default)
    {
        // The appender creates the sale and kitchen tickets on its own; its failure is passed
        // through unchanged.
        var appendResult = await appender.CreateOrderAsync(order, lines, station, note, ct, requestId, menuHash, hold).ConfigureAwait(false);
        if (appendResult.IsFailure) return Result.Failure<SaleOrderCreateResult>(appendResult.Error);

        var r = appendResult.Value;
        // A separate read-only transaction loads the queue row for the response; it is rolled back
        // because nothing is written.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await orders.GetRowAsync(r.SaleId, ct).ConfigureAwait(false);
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            // Reaching here means the create succeeded but the row cannot be read back, so an
            // unexpected error is returned even though the order exists.
            if (row is null) return Result.Failure<SaleOrderCreateResult>(Error.Unexpected("Sipariş oluşturuldu ancak okunamadı."));
            // A missing OrderNo becomes 0 and null KitchenTickets becomes an empty collection;
            // PaymentTiming is taken as non-null.
            return Result.Success(new SaleOrderCreateResult(row.SaleId, row.OrderNo.GetValueOrDefault(), row.Number, row.ServiceType, row.FulfillmentStatus,
                row.PaymentTiming!, row.GrandTotal, r.KitchenTicketId, r.KitchenTickets ?? [], r.Held));
        }
        catch { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }
    }

    /// <summary>Şubedeki açık (KDS'te bekleyen) paket/teslimat siparişleri.</summary>
    public async Task<Result<IReadOnlyList<OrderQueueRow>>> ListOpenAsync(CancellationToken ct = default)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Only orders of the current session's branch are listed.
            var rows = await orders.ListOpenAsync(session.BranchId, ct).ConfigureAwait(false);
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Success(rows);
        }
        catch { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }
    }

    /// <summary>Belirli bir paket/teslimat siparişinin ayrıntı satırı (UI'da anlık durum göstergeleri için).</summary>
    public async Task<Result<OrderQueueRow>> GetAsync(Guid saleId, CancellationToken ct = default)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            // An order of another branch gets the same not_found answer as a missing one.
            return row is null || row.BranchId != session.BranchId
                ? Result.Failure<OrderQueueRow>(new Error("not_found", "Sipariş bulunamadı."))
                : Result.Success(row);
        }
        catch { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }
    }

    /// <summary>Paket/teslimat siparişinde durum hareketi: servis akışı (hazır → yolda → teslim edildi) ya da iptal.
    /// Geçiş izinli değilse 409. İptal, <see cref="VoidSaleService"/> ile satışı iptal eder; operatör alanları
    /// (<paramref name="reason"/>/<paramref name="reasonCode"/>/<paramref name="approvalToken"/>) ona aktarılır.</summary>
    /// <param name="courierId">Kurye atama: yalnız <c>OutForDelivery</c> geçişinde kabul edilir; verilirse siparişin
    /// kuryesi olarak yazılır.</param>
    public async Task<Result<SaleOrderStatusResult>> UpdateStatusAsync(
        Guid saleId, string status, Guid? requestId, CancellationToken ct = default,
        string? reason = null, string? reasonCode = null, string? reasonText = null, string? approvalToken = null,
        string? stockDisposition = null, Guid? courierId = null)
    {
        // An explicit empty Guid is rejected, while null means the call runs without idempotency.
        if (requestId is { } u && u == Guid.Empty) return Result.Failure<SaleOrderStatusResult>(Error.Validation("İşlem kimliği boş olamaz."));
        var target = status?.Trim();
        // Preparing is the starting state, so it can never be a target; unknown strings fail here
        // as well.
        if (!SaleFulfillmentStatuses.IsKnown(target) || target == "Preparing")
            return Result.Failure<SaleOrderStatusResult>(Error.Validation(
                "Durum Ready, OutForDelivery, Completed veya Cancelled olmalıdır."));
        // Checked before any transaction so that the later idempotency! dereferences only run with
        // a store present.
        if (requestId is not null && idempotency is null) return Result.Failure<SaleOrderStatusResult>(Error.Unexpected("İdempotency deposu hazır değil."));
        // Kurye parametresi yalnız Yolda geçişinde kabul edilir; başka hedefte reddedilir.
        if (courierId is not null && target != "OutForDelivery")
            return Result.Failure<SaleOrderStatusResult>(Error.Validation("Kurye yalnız Yolda (OutForDelivery) geçişinde seçilir."));

        // Hash = (saleId, target, operatör alanları, courierId) → aynı istek kimliği farklı içerikle denendiğinde 409.
        var payloadHash = requestId is null ? null : IdempotencyHasher.Compute(new { saleId, target, reason, reasonCode, reasonText, approvalToken, stockDisposition, courierId });
        // Cancellation branches off before any transaction is opened, because CancelAsync manages
        // its own transactions around the void.
        if (target == "Cancelled") return await CancelAsync(saleId, requestId, payloadHash, reason, reasonCode, reasonText, approvalToken, stockDisposition, ct).ConfigureAwait(false);

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The sale is loaded with LockForUpdateAsync, so every check below reads the locked
            // state.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            // Branch and order type are checked before replay, so a stored outcome is only
            // returned for an order of this branch.
            if (CheckOrder(sale) is { } bad) return await FailAsync(bad, ct).ConfigureAwait(false);
            // Replay comes after the lock: a repeat with the same id and payload returns the
            // current state without re-applying, and a different payload gives 409.
            if (await TryReplayAsync(saleId, requestId, payloadHash, ct).ConfigureAwait(false) is { } replayed) return replayed;
            if (sale!.Status is SaleStatus.Voided or SaleStatus.Refunded) return await FailAsync(Error.Conflict("İptal veya iade edilmiş sipariş güncellenemez."), ct).ConfigureAwait(false);
            // Example: a Delivery order at Ready asked for Completed fails IsAllowed and returns
            // the conflict "Hazır → Teslim edildi".
            if (!IsAllowed(sale.ServiceType, sale.FulfillmentStatus, target!)) return await FailAsync(
                Error.Conflict($"Geçersiz durum geçişi: {Label(sale.FulfillmentStatus)} → {Label(target!)}."), ct).ConfigureAwait(false);
            // Teslim (Tamamlandı) ancak tahsilat tamamlanmışsa (Sale Done).
            if (target == "Completed" && sale.Status != SaleStatus.Paid) return await FailAsync(Error.Conflict(CompletedRequiresPaymentMessage), ct).ConfigureAwait(false);

            // Warnings never block the transition; they travel in the success result.
            var warnings = new List<string>();
            // Ön ödemeli sipariş tahsil edilmeden hazır olursa yanıt uyarı taşır.
            if (target == "Ready" && sale.PaymentTiming == "Prepaid" && sale.Status != SaleStatus.Paid)
                warnings.Add(PrepaidNotCollectedWarning);

            // One timestamp is used for dispatch or delivery; ApplyAsync reads the clock again for
            // FulfillmentUpdatedAtUtc, so the two can differ slightly.
            var now = clock.UtcNow;
            if (target == "OutForDelivery")
            {
                // A courier is optional at dispatch; when none is given, any existing assignment
                // stays.
                if (courierId is { } chosen)
                {
                    if (!await IsActiveCourierAsync(chosen, ct).ConfigureAwait(false))
                        return await FailAsync(Error.Validation(CourierNotFoundMessage), ct).ConfigureAwait(false);
                    // This is set only after the active check and is saved by ApplyAsync's
                    // UpdateFulfillmentAsync call, the same call AssignCourierAsync uses for
                    // courier changes.
                    sale.CourierId = chosen;
                }
                // This runs only on Ready → OutForDelivery, the only transition IsAllowed permits
                // into OutForDelivery.
                sale.DispatchedAtUtc = now;
            }
            else if (target == "Completed" && sale.ServiceType == "Delivery")
            {
                // Completing a TakeAway order leaves DeliveredAtUtc untouched.
                sale.DeliveredAtUtc = now;
            }
            // The status write and the idempotency record share this transaction, so both commit
            // together or neither does.
            await ApplyAsync(sale, target!, requestId, payloadHash, ct).ConfigureAwait(false);
            // The row is read before commit only to report AllItemsServed; a missing row reports
            // false.
            var row = await orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new SaleOrderStatusResult(saleId, target!, sale.Status, row?.AllItemsServed ?? false, warnings));
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is not null && IdempotencyConstraint.IsViolation(ex))
        { return await ResolveRaceAsync(saleId, requestId.Value, payloadHash!, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // Any other failure is logged and rolled back, and the caller receives a generic retry
            // message.
            logger.LogError(ex, "{SaleId} siparişinin durumu güncellenemedi.", saleId);
            return await FailAsync(Error.Unexpected("Sipariş durumu güncellenemedi. Lütfen yeniden deneyin."), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Kurye atama: siparişin durumu değişmez, yalnız kuryesi yazılır. Sipariş <c>Delivery</c> değilse validation;
    /// iptal/iade edilmiş ya da <c>Preparing</c>/<c>Ready</c>/<c>OutForDelivery</c> dışındaki bir aşamadaysa 409; aktif kurye
    /// bulunamazsa validation. Mevcut atama ile aynı kurye seçilince yazma yapılmaz.</summary>
    public async Task<Result<SaleOrderStatusResult>> AssignCourierAsync(Guid saleId, Guid courierId, CancellationToken ct = default)
    {
        // Example: a Delivery order at OutForDelivery that is given its current courier skips the
        // write but still commits and returns success with the unchanged status.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The sale is loaded with LockForUpdateAsync here too, so the courier change sees the
            // same state the checks below read.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (CheckOrder(sale) is { } bad) return await FailAsync(bad, ct).ConfigureAwait(false);
            // Kurye yalnız paket (teslimat) siparişine atanır.
            if (sale!.ServiceType != "Delivery")
                return await FailAsync(Error.Validation(CourierOnlyDeliveryMessage), ct).ConfigureAwait(false);
            // Voided or refunded sales, and the Completed and Cancelled stages, fall into the
            // stage conflict.
            if (sale.Status is SaleStatus.Voided or SaleStatus.Refunded
                || sale.FulfillmentStatus is not ("Preparing" or "Ready" or "OutForDelivery"))
                return await FailAsync(Error.Conflict(CourierStageMessage), ct).ConfigureAwait(false);
            if (!await IsActiveCourierAsync(courierId, ct).ConfigureAwait(false))
                return await FailAsync(Error.Validation(CourierNotFoundMessage), ct).ConfigureAwait(false);
            // Aynı kurye seçildiyse hiçbir şey değişmez.
            if (sale.CourierId != courierId)
            {
                sale.CourierId = courierId;
                // Only the courier and UpdatedBy change; FulfillmentUpdatedAtUtc is not touched
                // because the status does not move.
                sale.UpdatedBy = session.UserId;
                await orders.UpdateFulfillmentAsync(sale, ct).ConfigureAwait(false);
                logger.LogInformation("{UserId} kullanıcısı {SaleId} siparişinin kuryesini değiştirdi.", session.UserId, saleId);
            }
            // The result reports the sale's existing fulfillment status with no warnings.
            var row = await orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new SaleOrderStatusResult(saleId, sale.FulfillmentStatus, sale.Status, row?.AllItemsServed ?? false, []));
        }
        catch (Exception ex)
        {
            // No idempotency record exists for courier assignment, so there is no unique-key race
            // branch here; every exception is handled the same way.
            logger.LogError(ex, "{SaleId} siparişine kurye atanamadı.", saleId);
            return await FailAsync(Error.Unexpected("Kurye atanamadı. Lütfen yeniden deneyin."), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The courier repository is consulted for both UpdateStatusAsync and AssignCourierAsync.
    /// </summary>
    private async Task<bool> IsActiveCourierAsync(Guid courierId, CancellationToken ct)
    {
        if (couriers is null) return false;
        var c = await couriers.GetByIdAsync(courierId, ct).ConfigureAwait(false);
        // This is true only for a courier that was found and has IsActive true; a missing courier
        // and an inactive one give the same false.
        return c is { IsActive: true };
    }

    /// <summary>Ödemesiz platform siparişini POS iptal mekaniğiyle kapatır (satış iptali + stok iadesi), sipariş akışına
    /// <c>Cancelled</c> durumu işlenir. Zaten iptal edilmiş sipariş için başarı döner.</summary>
    public async Task<Result<SaleOrderStatusResult>> CancelByPlatformAsync(
        Guid saleId, Guid branchId, Guid requestId, string reason, CancellationToken ct = default)
    {
        // A system-initiated path: the branch comes from the parameter instead of the session, so
        // CheckOrder is not used.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        bool alreadyVoided;
        try
        {
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null || !SaleServiceTypes.IsOrder(sale.ServiceType) || sale.BranchId != branchId)
                return await FailAsync(new Error("not_found", "Sipariş bulunamadı."), ct).ConfigureAwait(false);
            // Any collected amount blocks cancellation, so a partly paid order also gets 409.
            if (sale.PaidTotal > 0 || sale.Status is SaleStatus.Paid or SaleStatus.Refunded)
                return await FailAsync(Error.Conflict(PaidCancelMessage), ct).ConfigureAwait(false);
            // A repeat notification for an order already voided and cancelled succeeds without
            // writing anything.
            if (sale.FulfillmentStatus == "Cancelled" && sale.Status == SaleStatus.Voided)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(new SaleOrderStatusResult(saleId, "Cancelled", sale.Status, false, []));
            }
            if (SaleFulfillmentStatuses.IsTerminal(sale.FulfillmentStatus))
                return await FailAsync(Error.Conflict("Sipariş zaten kapanmış; platform iptali uygulanamaz."), ct).ConfigureAwait(false);
            // Voided but not yet Cancelled means an earlier void went through but the status write
            // did not, so only the status step remains.
            alreadyVoided = sale.Status == SaleStatus.Voided;
            // The lock is released before voiding because VoidSaleService opens and closes its own
            // transaction.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
        catch { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }

        if (!alreadyVoided)
        {
            // The void runs with a SystemVoidContext for the given branch and no operator reason
            // code, text, approval or stock disposition.
            var voidResult = await voider.ExecuteAsync(
                saleId, reason, ct, requestId,
                null, null, null, null, new SystemVoidContext(branchId)).ConfigureAwait(false);
            if (voidResult.IsFailure) return Result.Failure<SaleOrderStatusResult>(voidResult.Error);
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The sale is locked again to confirm the void took effect before the status is
            // written.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null || sale.Status != SaleStatus.Voided)
                return await FailAsync(Error.Conflict("Sipariş iptal edilemedi."), ct).ConfigureAwait(false);
            // Skipped when a concurrent path has already written Cancelled; no idempotency record
            // is stored here because requestId is not passed.
            if (sale.FulfillmentStatus != "Cancelled")
                await ApplyAsync(sale, "Cancelled", null, null, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            logger.LogInformation("{SaleId} siparişi platform bildirimiyle iptal edildi.", saleId);
            return Result.Success(new SaleOrderStatusResult(saleId, "Cancelled", sale.Status, false, []));
        }
        catch (Exception ex)
        {
            // After a successful void, a failure here leaves the sale Voided but not Cancelled,
            // which a later call picks up through the alreadyVoided path.
            logger.LogError(ex, "{SaleId} siparişi platform iptali sonrası iptal durumuna alınamadı.", saleId);
            return await FailAsync(Error.Unexpected("Sipariş durumu güncellenemedi."), ct).ConfigureAwait(false);
        }
    }

    /// <summary>İptal: tahsilatsız siparişte POS iptali (<c>SaleStatus=Voided</c> + stok iadesi) ardından sipariş durumu
    /// <c>Cancelled</c>; tahsilatlı siparişte önce iade yapılmalı (409). <see cref="VoidSaleService"/> kendi transaction'ını
    /// açıp kapattığından durum ve idempotency kaydı ayrı bir transaction'da yazılır; aynı istek kimliğiyle tekrar, kayıtlı
    /// sonucu döndürür.</summary>
    private async Task<Result<SaleOrderStatusResult>> CancelAsync(Guid saleId, Guid? requestId, string? payloadHash,
        string? reason, string? reasonCode, string? reasonText, string? approvalToken, string? stockDisposition,
        CancellationToken ct)
    {
        // First transaction: only checks and reads, then rolls back before the void.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        bool alreadyVoided;
        try
        {
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (CheckOrder(sale) is { } bad) return await FailAsync(bad, ct).ConfigureAwait(false);
            // Replay precedes the paid and terminal checks, so retrying a cancel that already
            // succeeded returns its stored outcome instead of a 409 from the now-terminal
            // Cancelled state.
            if (await TryReplayAsync(saleId, requestId, payloadHash, ct).ConfigureAwait(false) is { } replayed) return replayed;
            // Tahsilatı alınmış ya da iade edilmiş sipariş iptal edilmez.
            if (sale!.PaidTotal > 0 || sale.Status is SaleStatus.Paid or SaleStatus.Refunded)
                return await FailAsync(Error.Conflict(PaidCancelMessage), ct).ConfigureAwait(false);
            // Example: a Completed order yields the conflict "Teslim edildi → İptal".
            if (SaleFulfillmentStatuses.IsTerminal(sale.FulfillmentStatus))
                return await FailAsync(Error.Conflict(
                    $"Geçersiz durum geçişi: {Label(sale.FulfillmentStatus)} → {Label("Cancelled")}."), ct).ConfigureAwait(false);
            alreadyVoided = sale.Status == SaleStatus.Voided;
            // Rolling back here releases the lock so the voider's own transaction can take the
            // sale.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
        catch { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }

        if (!alreadyVoided)
        {
            // Reason fallback: with reason and reasonCode both null the default text is sent; with
            // only reasonCode set, a null reason is sent alongside the code.
            var voidResult = await voider.ExecuteAsync(
                saleId, reason ?? (reasonCode is null ? "Sipariş iptal edildi" : null), ct, requestId,
                reasonCode, reasonText, approvalToken, stockDisposition).ConfigureAwait(false);
            if (voidResult.IsFailure) return Result.Failure<SaleOrderStatusResult>(voidResult.Error);
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Second transaction: between the steps the lock was released, so the state is read
            // again.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            // Eşzamanlı aynı istek durumu zaten yazmışsa kayıtlı sonuç döner.
            var replay = await TryReplayAsync(saleId, requestId, payloadHash, ct).ConfigureAwait(false);
            // A concurrent request with the same id may have finished in the gap; its stored
            // outcome is returned.
            if (replay is not null) return replay;
            if (sale is null || sale.Status != SaleStatus.Voided)
                return await FailAsync(Error.Conflict("Sipariş iptal edilemedi."), ct).ConfigureAwait(false);
            // The status and idempotency record are written together, so after commit a retry hits
            // the replay above.
            await ApplyAsync(sale, "Cancelled", requestId, payloadHash, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            logger.LogInformation("{UserId} kullanıcısı {SaleId} siparişini iptal etti.", session.UserId, saleId);
            return Result.Success(new SaleOrderStatusResult(saleId, "Cancelled", sale.Status, false, []));
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is not null && IdempotencyConstraint.IsViolation(ex))
        { return await ResolveRaceAsync(saleId, requestId.Value, payloadHash!, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // When the void has already committed, failing here leaves the sale Voided but not
            // Cancelled; a retry sees alreadyVoided and only repeats this step.
            logger.LogError(ex, "{SaleId} siparişi iptal durumuna alınamadı.", saleId);
            return await FailAsync(Error.Unexpected("Sipariş durumu güncellenemedi. Lütfen yeniden deneyin."), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Durum geçişi + idempotency kaydı aynı transaction'da.</summary>
    private async Task ApplyAsync(Sale sale, string target, Guid? requestId, string? payloadHash, CancellationToken ct)
    {
        // The caller must hold the locked sale inside an open transaction; this method only
        // mutates and writes, and never commits.
        sale.FulfillmentStatus = target;
        sale.FulfillmentUpdatedAtUtc = clock.UtcNow;
        sale.UpdatedBy = session.UserId;
        await orders.UpdateFulfillmentAsync(sale, ct).ConfigureAwait(false);
        // The ! dereferences hold because UpdateStatusAsync rejects a request id when no store
        // exists, and the platform cancel path passes null.
        if (requestId is { } u) await idempotency!.RecordAsync(StatusOperation, u, payloadHash!, sale.Id, ct, session.UserId).ConfigureAwait(false);
    }

    /// <summary>
    /// A null sale, a non-order service type and another branch all produce the same not_found
    /// error.
    /// </summary>
    private Error? CheckOrder(Sale? sale)
    {
        // Yalnız bu şubenin paket/teslimat siparişleri.
        if (sale is not null && SaleServiceTypes.IsOrder(sale.ServiceType) && sale.BranchId == session.BranchId) return null;
        return new Error("not_found", "Sipariş bulunamadı.");
    }

    /// <summary>
    /// A null return means "no stored outcome, continue"; a non-null one has already rolled back
    /// the caller's transaction.
    /// </summary>
    private async Task<Result<SaleOrderStatusResult>?> TryReplayAsync(Guid saleId, Guid? requestId, string? payloadHash, CancellationToken ct)
    {
        if (requestId is not { } anyId) return null;
        var record = await idempotency!.TryGetAsync(StatusOperation, anyId, ct).ConfigureAwait(false);
        if (record is null) return null;
        // Example: the same request id first sent with target Ready and later with Completed
        // hashes differently, so the second gets 409.
        if (record.PayloadHash != payloadHash)
            return await FailAsync(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct).ConfigureAwait(false);
        // The result reflects the sale's current state rather than the state at the time of the
        // original request, and it carries no warnings.
        var sale = await sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
        var row = await orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Success(new SaleOrderStatusResult(saleId, sale?.FulfillmentStatus ?? string.Empty, sale?.Status ?? default,
            row?.AllItemsServed ?? false, []));
    }

    /// <summary>
    /// After a unique violation the transaction cannot be used, so it is rolled back and a fresh
    /// one reads the record the other request committed.
    /// </summary>
    private async Task<Result<SaleOrderStatusResult>> ResolveRaceAsync(Guid saleId, Guid requestId, string payloadHash, CancellationToken ct)
    {
        await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        // CancellationToken.None lets this recovery finish even if the caller's token was already
        // cancelled.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        var replay = await TryReplayAsync(saleId, requestId, payloadHash, CancellationToken.None).ConfigureAwait(false);
        if (replay is not null) return replay.Value;
        await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        // The violation was raised but no record is visible, so the outcome cannot be confirmed
        // and an unexpected error is returned.
        return Result.Failure<SaleOrderStatusResult>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
    }

    /// <summary>
    /// Every early exit inside an open transaction goes through here, so no lock is left held.
    /// </summary>
    private async Task<Result<SaleOrderStatusResult>> FailAsync(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<SaleOrderStatusResult>(error);
    }

    /// <summary>Sipariş yaşam döngüsü geçiş matrisi: hazırlanıyor → hazır her siparişte; paket — hazır → teslim edildi;
    /// teslimat — hazır → yolda → teslim edildi. Diğer geçişler izinli değildir.</summary>
    public static bool IsAllowed(string serviceType, string from, string to) => (from, to) switch
    {
        ("Preparing", "Ready") => true,
        ("Ready", "Completed") when serviceType == "TakeAway" => true,
        ("Ready", "OutForDelivery") when serviceType == "Delivery" => true,
        ("OutForDelivery", "Completed") when serviceType == "Delivery" => true,
        _ => false,
    };

    /// <summary>
    /// Turns status keys into the Turkish labels used in transition conflict messages; any unknown
    /// key shows as "Bilinmiyor".
    /// </summary>
    private static string Label(string status) => status switch
    {
        "Preparing" => "Hazırlanıyor",
        "Ready" => "Hazır",
        "OutForDelivery" => "Yolda",
        "Completed" => "Teslim edildi",
        "Cancelled" => "İptal",
        _ => "Bilinmiyor",
    };
}
