/*
 * Merges one open bill (the source) into another (the target) within a single ReadCommitted unit
 * of work. Both sales are locked in Guid order, and when a requestId is given, a previously
 * recorded request is replayed. A chain of guards then runs: branch, status, fiscal, discount,
 * branch/warehouse, customer, payment and bill-group. After the guards pass, the source's items
 * and kitchen tickets are moved to the target, the target's totals, table visit and service charge
 * are updated, and the source is soft-deleted. Every early exit after BeginAsync rolls back before
 * returning a Result.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Domain.Common;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// İki adisyonu birleştirir: kaynak adisyonun kalemlerini hedef adisyona taşır, mutfak
/// biletlerini yeniden bağlar, toplamları hesaplar ve kaynağı siler. Yalnız aynı
/// şube/depo altındaki <b>Open</b> adisyonlar birleştirilebilir.
/// </summary>
public sealed class MergeSalesService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IKitchenTicketRepository _kitchen;
    /// <summary>
    /// Optional here, but it must be present whenever a requestId is passed; ExecuteAsync checks
    /// this up front, which is why later uses carry the null-forgiving operator.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly ITableVisitRepository? _visits;
    private readonly IPosSession? _session;
    private readonly IPaymentRepository _payments;
    private readonly IBillGroupRepository? _billGroups;
    private readonly ISaleDiscountRepository? _saleDiscounts;
    /// <summary>
    /// When null, two steps are skipped: removing the source's system-product lines before the
    /// move, and re-syncing the service charge after totals are recomputed.
    /// </summary>
    private readonly ServiceChargeSync? _serviceCharges;
    private readonly IClock _clock;
    private readonly ILogger<MergeSalesService> _logger;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;

    public MergeSalesService(IUnitOfWork uow, ISaleRepository sales, ISaleItemRepository items, IKitchenTicketRepository kitchen, IClock clock, ILogger<MergeSalesService> logger, IPaymentRepository payments, IIdempotencyStore? idempotency = null, ITableVisitRepository? visits = null, IPosSession? session = null, IBillGroupRepository? billGroups = null, ISaleDiscountRepository? saleDiscounts = null, IFiscalTransactionRepository? fiscalTransactions = null, ServiceChargeSync? serviceCharges = null)
    {
        _serviceCharges = serviceCharges;
        _uow = uow; _sales = sales; _items = items; _kitchen = kitchen; _clock = clock; _logger = logger;
        _payments = payments;
        _idempotency = idempotency; _visits = visits; _session = session; _billGroups = billGroups; _saleDiscounts = saleDiscounts;
        _fiscalTransactions = fiscalTransactions;
    }

    /// <summary>
    /// With a null requestId the merge runs without idempotency. With a requestId, a stored record
    /// with the same payload hash returns Success without changing anything, and one with a
    /// different hash returns Conflict.
    /// </summary>
    public async Task<Result<Unit>> ExecuteAsync(Guid targetSaleId, Guid sourceSaleId, CancellationToken ct = default, Guid? requestId = null)
    {
        // Only an explicit Guid.Empty is rejected; a null requestId means idempotency is off.
        if (requestId == Guid.Empty)
            return Result.Failure<Unit>(Error.Validation("İşlem kimliği boş olamaz"));
        if (requestId is not null && _idempotency is null)
            return Result.Failure<Unit>(Error.Unexpected("İdempotency deposu hazır değil."));
        // The hash covers both ids and is computed before any transaction, so every replay branch
        // below compares against the same value.
        var payloadHash = requestId is null
            ? null
            : Idempotency.IdempotencyHasher.Compute(new { targetSaleId, sourceSaleId });
        // Checked before BeginAsync, so a self-merge never opens a transaction.
        if (targetSaleId == sourceSaleId)
            return Result.Failure<Unit>(Error.Validation("Aynı adisyon kendisiyle birleştirilemez"));

        // From here on, every return path must call RollbackAsync or CommitAsync.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // sessiz deadlock avı: iki eş zamanlı çapraz birleştirme (A+B, B+A) arka arkaya
            // kilitlemeden deadlock çıkarırdı; önce sıralı kilit, sonra replay kontrolü
            var firstId = targetSaleId.CompareTo(sourceSaleId) < 0 ? targetSaleId : sourceSaleId;
            // Example: target B and source A with A < B give first = A and second = B. A
            // concurrent request merging A into B also locks A first, so the two requests queue
            // instead of each holding one lock.
            var secondId = firstId == targetSaleId ? sourceSaleId : targetSaleId;
            var first = await _sales.LockForUpdateAsync(firstId, ct).ConfigureAwait(false);
            // ilk kilitlenen adisyon bulunamadıysa (ör. daha önce birleştirilip silinmiş kaynak)
            // hedef kilitlenir ve aynı requestId ile kayıt varsa replay sayılır.
            if (first is null && requestId is not null)
            {
                // Reached when the lower-ordered sale is gone. The target is then locked directly
                // so its stored record can be checked. If no record exists, or the target is
                // missing too, execution falls through to the NotFound return, because first stays
                // null.
                var missingSourceRequestId = requestId.Value;
                if (await _sales.LockForUpdateAsync(targetSaleId, ct).ConfigureAwait(false) is not null)
                {
                    var missingPhysical = await _idempotency!.TryGetAsync("sale.merge", missingSourceRequestId, ct).ConfigureAwait(false);
                    if (missingPhysical is not null)
                    {
                        await _uow.RollbackAsync(ct).ConfigureAwait(false);
                        return missingPhysical.PayloadHash == payloadHash
                            ? Result.Success(Unit.Value)
                            : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                    }
                }
            }
            // ilk kilit tutulurken idempotency kaydı sorgulanır; kayıt varsa ve payloadHash
            // aynıysa aynı başarı sonucu döner.
            if (first is not null && requestId is not null)
            {
                var replayS = await _idempotency!.TryGetAsync("sale.merge", requestId.Value, ct).ConfigureAwait(false);
                if (replayS is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replayS.PayloadHash == payloadHash
                        ? Result.Success(Unit.Value)
                        : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }
            var second = await _sales.LockForUpdateAsync(secondId, ct).ConfigureAwait(false);
            // Maps the ordered lock results back to the target and source roles.
            var target = firstId == targetSaleId ? first : second;
            var source = firstId == sourceSaleId ? first : second;
            if (target is null || source is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.NotFound("Birleştirilecek adisyon bulunamadı"));
            }
            // çift tıklama / retry: aynı requestId ile bitmiş bir birleştirmenin replay'i
            if (requestId is not null)
            {
                var replay = await _idempotency!.TryGetAsync("sale.merge", requestId.Value, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(Unit.Value)
                        : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }
            if (_session is not null)
            {
                // The target is checked first; the source is checked only if the target passes the
                // branch guard.
                var dstError = SaleBranchGuard.Check(target, _session.BranchId) ?? SaleBranchGuard.Check(source, _session.BranchId);
                if (dstError is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Unit>(dstError);
                }
            }
            if (target.Status != SaleStatus.Open || source.Status != SaleStatus.Open)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Validation("Yalnız açık adisyonlar birleştirilebilir"));
            }
            // sessiz para hatası: yazar kasa (ÖKC) ödemesi sürerken adisyonu birleştirip
            // faturayı kapatmak ödemeyi kaybettirirdi.
            if (await Pellenex.Application.Fiscal.FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, target.Id, ct).ConfigureAwait(false) is not null
                || await Pellenex.Application.Fiscal.FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, source.Id, ct).ConfigureAwait(false) is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Conflict("Bu adisyon için yazar kasa (ÖKC) ödemesi sürüyor; önce ÖKC işlemini tamamlayın veya vazgeçin."));
            }
            // Any discount on either bill blocks the merge; per the message, discounts must be
            // removed and reapplied afterwards.
            if (await Loyalty.SaleDiscountGuard.EnsureNoneAsync(_saleDiscounts, source.Id, ct).ConfigureAwait(false) is not null
                || await Loyalty.SaleDiscountGuard.EnsureNoneAsync(_saleDiscounts, target.Id, ct).ConfigureAwait(false) is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Conflict("Adisyonda iskonto (puan, kampanya veya elle indirim) var; önce iskontoyu kaldırın, sonra tekrar uygulayın."));
            }
            if (target.BranchId != source.BranchId || target.WarehouseId != source.WarehouseId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Conflict("Farklı şube veya depodaki adisyonlar birleştirilemez"));
            }
            // If only one bill has a customer, the merge is allowed, and that customer is carried
            // over to the target further down.
            if (target.CustomerId is not null && source.CustomerId is not null
                && target.CustomerId != source.CustomerId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Validation("İki adisyonun da müşterisi var; önce birini kaldırın"));
            }
            // Only the source is checked here. Either a positive PaidTotal or any stored payment
            // row is enough to refuse, so payments are never moved along with the items.
            if (source.PaidTotal > decimal.Zero || (await _payments.ListBySaleAsync(sourceSaleId, ct).ConfigureAwait(false)).Count > 0)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.Conflict("Kısmi ödemesi olan adisyon başka adisyonla birleştirilemez. Önce kalan tutarı tahsil edin veya ödemeyi iade edin."));
            }
            // faturalanmış/bölünmüş adisyon kilidi iki yönlü (kaynak ve hedef)
            var groupLock = await BillGroups.BillGroupGuard.EnsureNoGroupsAsync(_billGroups, targetSaleId, ct).ConfigureAwait(false)
                ?? await BillGroups.BillGroupGuard.EnsureNoGroupsAsync(_billGroups, sourceSaleId, ct).ConfigureAwait(false);
            if (groupLock is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Unit>(groupLock);
            }
            if (_serviceCharges is not null)
            {
                // servis ücreti sistem ürünüdür, adisyona özgüdür; taşınmaz, kaynaktaki
                // sistem ürünü satırları silinir
                foreach (var ghost in (await _items.ListBySaleAsync(sourceSaleId, ct).ConfigureAwait(false)).Where(i => SystemProducts.IsSystem(i.ProductId)))
                    await _items.SoftDeleteAsync(ghost.Id, ct).ConfigureAwait(false);
            }
            var existing = await _items.ListBySaleAsync(targetSaleId, ct).ConfigureAwait(false);
            var maxLine = existing.Count == 0 ? 1 : existing.Max(i => i.LineNumber) + 1;
            await _items.MoveItemsToSaleAsync(sourceSaleId, targetSaleId, maxLine, ct).ConfigureAwait(false);
            // mutfak biletleri yeni adisyonun altında kalsın — aksi bilet (+ KDS) eski,
            // artık kapanan adisyondan kalırdı. Biletler hedef adisyonun masasına taşınır.
            var sourceTickets = await _kitchen.ListBySaleAsync(sourceSaleId, ct).ConfigureAwait(false);
            // Each source ticket is repointed to the target sale and to the target's table, so it
            // no longer hangs off the deleted source.
            foreach (var t in sourceTickets)
            {
                t.SaleId = targetSaleId;
                t.TableId = target.TableId;
                await _kitchen.UpdateAsync(t, ct).ConfigureAwait(false);
            }
            // The list is re-read after the move so the totals include the moved items.
            var targetItems = await _items.ListBySaleAsync(targetSaleId, ct).ConfigureAwait(false);
            var (sub, tax, grand) = SaleTotalsCalculator.Totals(targetItems);
            target.SubTotal = sub;
            target.TaxTotal = tax;
            // DiscountTotal is summed directly from the line discounts rather than taken from the
            // totals calculator.
            target.DiscountTotal = targetItems.Sum(i => i.LineDiscount);
            target.GrandTotal = grand;
            // The source's customer is copied only when the target has none; the case of two
            // different customers was refused earlier.
            if (target.CustomerId is null && source.CustomerId is not null) target.CustomerId = source.CustomerId;
            // hesap istenme zamanı: iki adisyondan daha erken olanı korunur
            if (source.BillRequestedAtUtc is not null && (target.BillRequestedAtUtc is null || source.BillRequestedAtUtc < target.BillRequestedAtUtc))
                target.BillRequestedAtUtc = source.BillRequestedAtUtc;
            // The target is saved with its new totals before the visit merge. When service charges
            // are active it is saved again after EnsureAsync, which may change it.
            await _sales.UpdateAsync(target, ct).ConfigureAwait(false);
            // The visit is merged using the source id, the session user if there is a session, and
            // the current clock time.
            await Tables.TableVisitLifecycle.MergeAsync(_visits, target, sourceSaleId, _session?.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (_serviceCharges is not null)
            {
                // servis ücreti, toplamlar yeniden hesaplandıktan sonra hedef adisyon
                // üzerinden senkron edilir
                var chargeError = await _serviceCharges.EnsureAsync(target, ct).ConfigureAwait(false);
                // A failed charge sync rolls back the whole merge, including the moved items and
                // tickets.
                if (chargeError is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Unit>(chargeError);
                }
                await _sales.UpdateAsync(target, ct).ConfigureAwait(false);
            }
            // The source is soft-deleted last, after its items and tickets have been moved off it.
            await _sales.SoftDeleteAsync(sourceSaleId, ct).ConfigureAwait(false);
            if (requestId is not null)
                await _idempotency!.RecordAsync("sale.merge", requestId.Value, payloadHash!, targetSaleId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(Unit.Value);
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is not null && Idempotency.IdempotencyConstraint.IsViolation(ex))
        {
            // paralel aynı istek: tx yeniden başlatılıp kayıt okunur ve replay sonucu döner.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A unique violation on the idempotency constraint means a parallel identical request
            // recorded first. A fresh transaction reads that record, using CancellationToken.None
            // so the cleanup and read cannot be cut short.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var replay = await _idempotency!.TryGetAsync("sale.merge", requestId.Value, CancellationToken.None).ConfigureAwait(false);
            // replay okuması read-only — rollback güvenli.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A missing record returns Unexpected; otherwise the same hash-based replay rule as
            // above applies.
            return replay is null
                ? Result.Failure<Unit>(Error.Unexpected("İşlem tekrarı doğrulanamadı."))
                : replay.PayloadHash == payloadHash
                    ? Result.Success(Unit.Value)
                    : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
        }
        catch (Exception ex)
        {
            // Any other failure, including cancellation, is logged with both ids, rolled back
            // without a token, and reported as a generic error.
            _logger.LogError(ex, "MergeSales hata: target={TargetSaleId} source={SourceSaleId}", targetSaleId, sourceSaleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Unit>(Error.UnexpectedGeneric());
        }
    }
}
