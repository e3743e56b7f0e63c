/*
 * Prepares an ÖKC fiscal transaction that collects part of an open sale as one receipt: either the
 * whole remaining balance of one bill group, or the whole remaining balance of the sale.
 * ExecuteAsync first runs an optional service-charge sync in its own write. It then runs a second
 * write that either retries an existing transaction or calls PrepareAsync, and it turns a 23505
 * unique violation into a conflict. PrepareAsync checks the sale and payments, builds per-item
 * Part shares, and turns them into basket lines, using PartLine and TryUnitPrice for partial
 * shares. It then inserts a Pending "SalePartial" transaction whose Request carries a snapshot.
 * RetryPartialAsync later compares that snapshot with the current sale and group, and refuses a
 * retry if either has changed.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Domain.Sales;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Adisyonu ÖKC fişiyle KISMEN tahsil eden işlemin hazırlığı: ya seçilen hesap grubunun kalanı ya da adisyonun tüm
/// kalanı tek fişte alınır. Tüm kalanı karşılayan ödeme kapanış olarak işaretlenir. Hazırlık bir ÖKC işlem kaydı
/// oluşturur; fiş kasa tarafından ÖKC'ye iletilir.
/// </summary>
public sealed partial class PrepareFiscalSalePartialService
{
    /// <summary>Adisyonda yazar kasadan geçmemiş önceki ödeme varsa verilen hata.</summary>
    public const string UntrackedPaymentMessage =
        "Adisyonda yazar kasadan geçmemiş önceki ödeme var; kalan tutarı yönetici \"kalanı fişsiz kapat\" ile kapatabilir.";

    /// <summary>Grup ödemesi toplamı grubun kalanıyla eşleşmiyor.</summary>
    public const string GroupAmountMessage =
        "Hesap grubu tek seferde ödenir: ödeme toplamı grubun kalan tutarına eşit olmalı.";

    /// <summary>Tam ödeme toplamı adisyonun kalanıyla eşleşmiyor.</summary>
    public const string RemainingAmountMessage =
        "Ödeme toplamı adisyonun kalan tutarına eşit olmalı (kalan her şey tek fişte tahsil edilir).";

    /// <summary>Snapshot ile ADİSYON/GRUP kalanı artık uyuşmuyor (kalem eklendi / kayıt kasada düzeltildi...) — iptal/yenile.</summary>
    public const string ChangedMessage =
        "Adisyon ÖKC ödemesi hazırlandıktan sonra değişti; ÖKC işlemini iptal edip yeniden hazırlayın.";

    /// <summary>Grup tutarı karşılaştırmalarında yarım kuruş tolerans.</summary>
    private static readonly decimal Tolerance = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly PrepareFiscalCheckoutService _bakkal;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly ICustomerRepository _customers;
    private readonly IPosSession _session;
    private readonly ILogger<PrepareFiscalSalePartialService> _logger;
    private readonly IBillGroupRepository? _billGroups;      // opsiyonel: hesap grupları
    private readonly IPaymentMethodRepository? _paymentMethods; // opsiyonel: ödeme doğrulaması için
    private readonly ServiceChargeSync? _serviceCharges;     // opsiyonel: ödeme öncesi servis ücreti senkronu
    private readonly ITableRepository? _tables;              // opsiyonel: TSM'de fiş adına masa ismi
    private readonly ICurrencyRateRepository? _currencyRates;  // opsiyonel: döviz ödemelerinin doğrulaması

    /// <summary>
    /// The last five dependencies are optional and default to null, which switches off the feature
    /// that uses them. For example, with no bill group repository the ledger stays null, so any
    /// request with a BillGroupId fails as "Hesap grubu" not found. With no service-charge sync,
    /// the pre-payment sync step is skipped.
    /// </summary>
    public PrepareFiscalSalePartialService(
        IUnitOfWork uow,
        PrepareFiscalCheckoutService bakkal,
        ISaleRepository sales,
        ISaleItemRepository items,
        IFiscalTransactionRepository transactions,
        ICustomerRepository customers,
        IPosSession session,
        ILogger<PrepareFiscalSalePartialService> logger,
        IBillGroupRepository? billGroups = null,
        IPaymentMethodRepository? paymentMethods = null,
        ServiceChargeSync? serviceCharges = null,
        ITableRepository? tables = null,
        ICurrencyRateRepository? currencyRates = null)
    {
        _uow = uow;
        _bakkal = bakkal;
        _sales = sales;
        _items = items;
        _transactions = transactions;
        _customers = customers;
        _session = session;
        _logger = logger;
        _billGroups = billGroups;
        _paymentMethods = paymentMethods;
        _serviceCharges = serviceCharges;
        _tables = tables;
        _currencyRates = currencyRates;
    }

    public async Task<Result<FiscalPrepareResult>> ExecuteAsync(FiscalSalePartialRequest request, CancellationToken ct = default)
    {
        // Every write below stamps _session.UserId.Value, so a missing cashier is rejected before
        // anything is read or written.
        if (_session.UserId is null)
            return Result.Failure<FiscalPrepareResult>(Error.Validation("Aktif kasiyer yok"));

        // Ödeme öncesi servis ücreti/kuver senkronu; yeniden denemede atlanır.
        if (!request.RetryTransactionId.HasValue && _serviceCharges is not null)
        {
            // The sync commits in a separate write before preparation and returns true only when
            // it changed the sale totals. A missing or non-open sale returns Success(false) here,
            // so PrepareAsync is the one that reports the real not-found or not-open error.
            var chargeSync = await FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC kısmi öncesi servis ücreti/kuver", async () =>
            {
                var sale = await _sales.LockForUpdateAsync(request.SaleId, ct).ConfigureAwait(false);
                if (sale is null || sale.Status != SaleStatus.Open) return Result.Success(false);
                var before = (sale.SubTotal, sale.TaxTotal, sale.GrandTotal);
                var failure = await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false);
                if (failure is not null) return Result.Failure<bool>(failure);
                // Comparing the three totals as a tuple avoids an UpdateAsync call, and a change
                // to UpdatedBy, when EnsureAsync left the sale unchanged.
                if ((sale.SubTotal, sale.TaxTotal, sale.GrandTotal) == before) return Result.Success(false);
                sale.UpdatedBy = _session.UserId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                return Result.Success(true);
            }, ct).ConfigureAwait(false);
            // A failure from EnsureAsync stops the whole preparation, so no fiscal transaction is
            // created on top of a failed charge sync.
            if (chargeSync.IsFailure)
                return Result.Failure<FiscalPrepareResult>(chargeSync.Error);
        }

        // Hazırlama yazma işlemi. Aynı adisyon için aktif işlem varken eşzamanlı ikinci hazırlık benzersizlik
        // ihlaline (23505) düşer; bu durum çakışma hatası olarak döner.
        return await FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC kısmi ödeme hazırlama", async () =>
        {
            try
            {
                // A request carrying RetryTransactionId reuses that transaction through
                // RetryAsync. Otherwise a new transaction is built.
                if (request.RetryTransactionId is { } retryId)
                    return await RetryAsync(request.SaleId, retryId, ct).ConfigureAwait(false);
                return await PrepareAsync(request, ct).ConfigureAwait(false);
            }
            catch (DbException ex) when (ex.SqlState == "23505")
            {
                return Result.Failure<FiscalPrepareResult>(Error.Conflict(
                    "Bu adisyon için yazar kasa (ÖKC) ödemesi sürüyor; önce ÖKC işlemini tamamlayın veya vazgeçin."));
            }
        }, ct).ConfigureAwait(false);
    }

    private async Task<Result<FiscalPrepareResult>> PrepareAsync(FiscalSalePartialRequest request, CancellationToken ct)
    {
        // The resolved channel supplies the Sections, Terminal, IsTsm and DeviceSerialNo values
        // used later for line building, the basket and the transaction record.
        var channel = await _bakkal.ResolveChannelAsync(true, ct).ConfigureAwait(false);
        if (channel.IsFailure)
            return Result.Failure<FiscalPrepareResult>(channel.Error);
        var target = channel.Value;

        var sale = await _sales.LockForUpdateAsync(request.SaleId, ct).ConfigureAwait(false);
        if (sale is null)
            return Result.Failure<FiscalPrepareResult>(Error.NotFound("Adisyon"));
        if (SaleBranchGuard.Check(sale, _session.BranchId) is { } scopeError)
            return Result.Failure<FiscalPrepareResult>(scopeError);
        if (sale.Status != SaleStatus.Open)
            return Conflict("Adisyon açık değil; ÖKC ödemesi başlatılamaz.");

        // This check catches an active transaction early with a clear message. The
        // unique-violation catch in ExecuteAsync still covers two preparations that both pass this
        // check at the same moment.
        var activeError = await FiscalSaleGuard.EnsureNoActiveAsync(_transactions, sale.Id, ct).ConfigureAwait(false);
        if (activeError is not null) return Result.Failure<FiscalPrepareResult>(activeError);

        var validation = await PrepareFiscalSaleCloseService
            .ValidatePaymentsAsync(sale, request.Payments, _customers, _paymentMethods, _currencyRates, ct)
            .ConfigureAwait(false);
        if (validation is not null) return Result.Failure<FiscalPrepareResult>(validation);

        // Adisyonun ödenmiş tutarı ÖKC işlemleriyle izlenen toplamla (1 kuruş toleransla) uyuşmalı; aksi halde
        // yazar kasadan geçmemiş ödeme vardır.
        var paidKurus = FiscalUnits.ToKurus(sale.PaidTotal);
        // The tolerance is one kuruş. For example, with PaidTotal 50.00 (5000 kuruş), a tracked
        // sum of 4999 passes but 4998 is rejected as an untracked payment.
        if (Math.Abs(paidKurus - await TrackedKurusAsync(sale.Id, ct).ConfigureAwait(false)) > 1)
            return Conflict(UntrackedPaymentMessage);

        // Example: GrandTotal 120.00 and PaidTotal 50.00 give 12000 − 5000 = 7000 kuruş still to
        // collect.
        var remainingKurus = FiscalUnits.ToKurus(sale.GrandTotal) - paidKurus;
        if (remainingKurus <= 0)
            return Conflict("Adisyonda tahsil edilecek tutar yok; sıfır bakiye kapatma kullanılır.");
        // Each payment is converted to kuruş before summing, so all later equality checks use
        // whole kuruş.
        var amountKurus = request.Payments.Sum(p => FiscalUnits.ToKurus(p.Amount));

        var items = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);

        var ledger = _billGroups is not null ? await BillGroupLedger.LoadAsync(_billGroups, sale.Id, false, ct).ConfigureAwait(false) : null;

        List<Part> parts;
        if (request.BillGroupId is { } groupId)
        {
            // Grup ödemesi: grubun paylarındaki kalemler fişe girer (grubun tüm kalanı tek seferde ödenir).
            var group = ledger?.FindGroup(groupId);
            if (group is null)
                return Result.Failure<FiscalPrepareResult>(Error.NotFound("Hesap grubu"));
            if (group.IsPaid)
                return Conflict("Hesap grubu zaten ödenmiş.");
            // A group must be paid in one go, so any amount already recorded against the group
            // above half a kuruş means it was paid outside this flow.
            if (ledger!.GroupPaid(groupId) > Tolerance)
                return Conflict(UntrackedPaymentMessage);
            // GroupPaid was just shown to be about zero, so the group's full total is used as what
            // it still owes.
            var groupRemaining = FiscalUnits.ToKurus(ledger.GroupTotal(groupId));
            if (groupRemaining <= 0)
                return Result.Failure<FiscalPrepareResult>(Error.Validation("Hesap grubunda tahsil edilecek tutar yok."));
            // Exact kuruş equality is required here, unlike the half-kuruş tolerance used for the
            // group paid amount.
            if (amountKurus != groupRemaining)
                return Result.Failure<FiscalPrepareResult>(Error.Validation(
                    $"{GroupAmountMessage} (ödeme {FiscalUnits.FormatKurus(amountKurus)} TL, " +
                    $"'{group.Label}' kalanı {FiscalUnits.FormatKurus(groupRemaining)} TL)"));

            // Shares whose sale item is no longer among the sale's items are dropped. ToDictionary
            // would throw if two items had the same Id.
            var byId = items.ToDictionary(i => i.Id);
            parts = ledger.Shares
                .Where(s => s.BillGroupId == groupId && byId.ContainsKey(s.SaleItemId))
                .Select(s => new Part(byId[s.SaleItemId], s.AllocatedQuantity, s.AllocatedGross, s.AllocatedDiscount))
                .OrderBy(p => p.Item.LineNumber)
                .ToList();
        }
        else
        {
            // Gruba bağlı olmayan ödeme: kalanı olan ödenmemiş bir hesap grubu varsa tahsilat grup üzerinden yapılmalı.
            if (ledger is not null && ledger.Groups.Any(g => !g.IsPaid && ledger.GroupRemaining(g.Id) > Tolerance))
                return Conflict("Hesap grupları kurulu; grup üzerinden tahsil edin veya grupları sıfırlayın.");

            // Tüm kalanı kapatan ödeme adisyondaki tüm kalemleri kapsar — zaten ödenmiş paylar tutardan düşer.
            if (amountKurus != remainingKurus)
                return Result.Failure<FiscalPrepareResult>(Error.Validation(
                    $"{RemainingAmountMessage} (ödeme {FiscalUnits.FormatKurus(amountKurus)} TL, " +
                    $"kalan {FiscalUnits.FormatKurus(remainingKurus)} TL)"));

            // Each item contributes what its already-paid group shares leave. For example, an item
            // with quantity 3, LineTotal 90.00 and discount 0, with a paid share of 1 unit and
            // 30.00 gross, becomes a part of quantity 2 and net 60.00.
            parts = items.OrderBy(i => i.LineNumber)
                .Select(item =>
                {
                    var covered = ledger?.PaidPart(item.Id).Item2 ?? LineShareAmounts.Zero;
                    return new Part(item, item.Quantity - covered.Quantity,
                        item.LineTotal - covered.Gross, item.LineDiscount - covered.Discount);
                })
                .ToList();
        }

        // Tam bakiye kapatan ödemede bekleyen (marş verilmemiş) kalem varsa engellenir; ikram ve tutarsız kalemler
        // fişe girmez.
        var closesSale = amountKurus == remainingKurus;
        if (closesSale && items.Any(SaleItemPrepStates.IsHeld))
            return Conflict("Bekleyen (marş verilmemiş) kalemler var; önce gönderin veya iptal edin.");
        // Complimentary items and parts whose net is zero or less after conversion to kuruş are
        // removed. This can leave the list empty, for example when every remaining item is
        // complimentary.
        parts = parts.Where(p => !p.Item.IsComplimentary && FiscalUnits.ToKurus(p.Net) > 0).ToList();
        if (parts.Count == 0)
            return Conflict("Bu ödemede ÖKC'ye gönderilecek ücretli kalem yok.");

        // Fiş kalemlerinin toplamı ödeme tutarına eşit olmalı.
        var total = parts.Sum(p => FiscalUnits.ToKurus(p.Net));
        // The kuruş sum of the part nets can differ from the payment total, for example through
        // per-part rounding. A mismatch is refused rather than sending a receipt that does not add
        // up.
        if (total != amountKurus)
            return Conflict(
                $"Fiş kalemlerinin toplamı ({FiscalUnits.FormatKurus(total)} TL) ödeme tutarıyla " +
                $"({FiscalUnits.FormatKurus(amountKurus)} TL) uyuşmuyor; adisyonu yenileyip tekrar deneyin.");

        // Temel satırlar her kalem için bir kez kurulur; kalemin tamamı olmayan paylar bu satırdan türetilir.
        var distinctItems = parts.Select(p => p.Item).DistinctBy(i => i.Id).ToList();
        var baseLines = await _bakkal.BuildLinesAsync(distinctItems, target.Sections, target.Terminal, ct, target.IsTsm).ConfigureAwait(false);
        if (baseLines.IsFailure)
            return Result.Failure<FiscalPrepareResult>(baseLines.Error);
        var baseById = distinctItems.Select((item, i) => (item.Id, line: baseLines.Value[i])).ToDictionary(x => x.Id, x => x.line);

        // Whole parts keep the item's own built line. Other parts are derived from that line with
        // their own quantity, net and discount through PartLine.
        var lineInputs = parts.Select(p => p.Whole
            ? baseById[p.Item.Id]
            : PartLine(baseById[p.Item.Id], p.Quantity, p.Net, p.Discount)).ToList();

        // The same transactionId is written into the basket and the transaction record, which
        // keeps the two linked.
        var transactionId = Guid.NewGuid();
        var basketId = Guid.NewGuid();
        var basket = FiscalBasketBuilder.Build(transactionId, basketId, lineInputs,
            0m, FiscalUnits.FromKurus(amountKurus),
            payments: await _bakkal.BuildPaymentsAsync(request.Payments, ct).ConfigureAwait(false),
            customerTaxNo: await PrepareFiscalSaleCloseService.ResolveTaxNoAsync(_customers, request.Payments, ct).ConfigureAwait(false),
            note: sale.Note, allowNoSection: target.IsTsm);
        if (basket.IsFailure)
            return Result.Failure<FiscalPrepareResult>(basket.Error);

        // Zip pairs parts and lines by position. Name and TaxRateBp come from the built line,
        // while quantity, net and discount come from the Part, not from any quantity PartLine
        // adjusted.
        var snapshotLines = parts.Zip(lineInputs,
            (p, l) => new FiscalPartialLine(p.Item.Id, l.Name, p.Quantity, FiscalUnits.ToKurus(p.Net), FiscalUnits.ToKurus(p.Discount), l.TaxRateBp)).ToList();

        // TSM kanalında fiş adı olarak masa ismi kullanılır.
        var orderName = target.IsTsm ? await PrepareFiscalSaleCloseService.OrderNameAsync(_tables, sale, ct).ConfigureAwait(false) : null;

        // PaidBeforeKurus and GrandTotalKurus in the version-1 snapshot are what RetryPartialAsync
        // compares against later. TotalKurus is taken from the built basket rather than from
        // amountKurus.
        var transaction = new FiscalTransaction
        {
            Id = transactionId,
            TerminalId = target.Terminal,
            BranchId = sale.BranchId,
            CashierId = _session.UserId.Value,
            Kind = "SalePartial",
            Status = FiscalTransactionStatus.Pending,
            BasketId = basketId,
            DeviceSerialNo = target.DeviceSerialNo,
            TotalKurus = basket.Value.TotalKurus,
            TargetSaleId = sale.Id,
            Request = FiscalJson.Serialize(new FiscalPartialSnapshot(
                1, sale.Id, FiscalUnits.ToKurus(sale.GrandTotal),
                paidKurus, amountKurus, closesSale, request.Payments, request.BillGroupId, snapshotLines)),
            Basket = FiscalJson.Serialize(basket.Value),
            Attempts = 1,
            CreatedBy = _session.UserId.Value,
            UpdatedBy = _session.UserId.Value
        };
        // The channel stamp, including the TSM order name, is applied before InsertAsync so the
        // stored row already carries it.
        await _bakkal.StampChannelAsync(transaction, target, _ => orderName, ct).ConfigureAwait(false);
        await _transactions.InsertAsync(transaction, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "ÖKC kısmi ödeme hazırlandı: {TransactionId} → Sale {SaleId}, Tutar={Amount} kuruş, Kalan={Remaining} kuruş, Grup={Group}, Kapatır={Closes}, Satır={Lines}",
            transactionId, sale.Id, amountKurus, remainingKurus, request.BillGroupId, closesSale, basket.Value.Lines.Count);

        return Result.Success(PrepareFiscalCheckoutService.ToPrepareResult(transaction, basket.Value));
    }

    /// <summary>Adisyona bağlı ÖKC işlemlerinden izlenen tahsilat toplamı (kuruş).</summary>
    private async Task<long> TrackedKurusAsync(Guid saleId, CancellationToken ct)
    {
        // Only transactions that already have SaleId set are summed. Pending or unfinished
        // transactions for the same sale do not count towards the tracked total. For example, a
        // completed 3000 kuruş transaction and a pending 2000 kuruş one give 3000.
        var transactions = await _transactions.ListByTargetSaleAsync(saleId, ct).ConfigureAwait(false);
        return transactions.Where(IsTracked).Sum(t => t.TotalKurus);
    }

    /// <summary>Ödemeleri adisyona yazılmış işlem (tamamlanınca SaleId dolar).</summary>
    private static bool IsTracked(FiscalTransaction t) => t.SaleId is not null;

    /// <summary>Kalemin payı için satır: miktar, birim fiyat ve brüt paya göre; indirim payın indirimi.</summary>
    internal static FiscalLineInput PartLine(FiscalLineInput line, decimal quantity, decimal net, decimal discount)
    {
        // The part's gross is net plus a discount clamped at zero. For example, net 60.00 with
        // discount 5.00 gives 6500 kuruş gross. The line's discount is that same clamped value.
        var discountKurus = Math.Max(0L, FiscalUnits.ToKurus(discount));
        var grossKurus = FiscalUnits.ToKurus(net) + discountKurus;
        // The quantity is rounded to three decimals, and anything that rounds to zero or below
        // becomes 0.001, so qtyMilli is always positive.
        var qty = decimal.Round(quantity, 3, MidpointRounding.AwayFromZero);
        if (qty <= 0m)
            qty = 0.001m;
        var qtyMilli = FiscalUnits.ToQuantityMilli(qty);

        // The share keeps its real quantity only when some whole-kuruş unit price makes
        // LineAmountKurus reproduce the gross exactly.
        if (TryUnitPrice(grossKurus, qtyMilli, out var unitKurus))
            return line with
            {
                Quantity = qty,
                UnitPriceGross = FiscalUnits.FromKurus(unitKurus),
                GrossTotal = FiscalUnits.FromKurus(grossKurus),
                LineDiscount = FiscalUnits.FromKurus(discountKurus)
            };

        // Miktarla tam brütü veren birim fiyat bulunamazsa pay tek ADET satır olarak girer; toplam korunur.
        return line with
        {
            Quantity = 1m,
            Unit = "ADET",
            UnitPriceGross = FiscalUnits.FromKurus(grossKurus),
            GrossTotal = FiscalUnits.FromKurus(grossKurus),
            LineDiscount = FiscalUnits.FromKurus(discountKurus)
        };
    }

    /// <summary>
    /// The search starts at the ideal unit price, gross × 1000 / qtyMilli, then tries values one
    /// below and one above, then two, and so on. For example, 1000 kuruş at quantity 0.333
    /// (qtyMilli 333) gives 1000000/333 ≈ 3003.003, rounded to 3003. It then checks 3003, 3002,
    /// 3004 and so on up to delta 5.
    /// </summary>
    private static bool TryUnitPrice(long grossKurus, long qtyMilli, out long unitKurus)
    {
        unitKurus = 0L;
        if (grossKurus <= 0 || qtyMilli <= 0)
            return false;
        var ideal = (long)decimal.Round((decimal)grossKurus * 1000m / qtyMilli, 0, MidpointRounding.AwayFromZero);
        // Smaller quantities get a wider window. qtyMilli 1 gives 1000/1 + 2 = 1002, and any
        // qtyMilli of 1000 or more gives 1 + 2 or less. Integer division keeps the search bounded.
        var span = Math.Min(1000L / qtyMilli + 2, 2000);
        for (var delta = 0L; delta <= span; delta++)
        {
            foreach (var candidate in delta == 0 ? new[] { ideal } : new[] { ideal - delta, ideal + delta })
            {
                // Unit prices of zero or below are never accepted, even when the window reaches
                // below the ideal value.
                if (candidate <= 0)
                    continue;
                if (FiscalUnits.LineAmountKurus(candidate, qtyMilli) == grossKurus)
                {
                    unitKurus = candidate;
                    return true;
                }
            }
        }
        return false;
    }

    private async Task<Result<FiscalPrepareResult>> RetryAsync(Guid saleId, Guid transactionId, CancellationToken ct)
    {
        // A SaleClose transaction is handed to the close-retry path. A null result or any other
        // kind goes through the partial retry.
        var existing = await _transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
        if (existing?.Kind == "SaleClose")
            return await PrepareFiscalSaleCloseService.RetryCloseAsync(_bakkal, _transactions, _sales, saleId, transactionId, ct).ConfigureAwait(false);
        return await RetryPartialAsync(_bakkal, _transactions, _sales, _billGroups, saleId, transactionId, ct).ConfigureAwait(false);
    }

    /// <summary>Partial hazırlık (bekleyen/Unknown): snapshot eşleşmesi + adisyon+grup yeniden doğrulama — değiştiyse iptal/yenile.</summary>
    internal static async Task<Result<FiscalPrepareResult>> RetryPartialAsync(
        PrepareFiscalCheckoutService bakkal, IFiscalTransactionRepository transactions, ISaleRepository sales,
        IBillGroupRepository? billGroups, Guid saleId, Guid transactionId, CancellationToken ct)
    {
        // The shared retry runs first, and its failure is returned as is. The checks below only
        // run on a retry that succeeded.
        var retried = await bakkal.RetryAsync(transactionId, "SalePartial", ct).ConfigureAwait(false);
        if (retried.IsFailure)
            return retried;

        var existing = await transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
        // A missing transaction also ends here, because a null TargetSaleId never equals saleId.
        if (existing?.TargetSaleId != saleId)
            return Conflict("ÖKC işlemi bu adisyona ait değil.");
        var snapshot = FiscalJson.Deserialize<FiscalPartialSnapshot>(existing.Request);
        var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
        // The sale must still be open, and its grand total and paid total in kuruş must exactly
        // match the snapshot. Any item added or payment recorded since preparation forces a
        // cancel-and-prepare cycle.
        if (sale is null || snapshot is null || sale.Status != SaleStatus.Open
            || FiscalUnits.ToKurus(sale.GrandTotal) != snapshot.GrandTotalKurus
            || FiscalUnits.ToKurus(sale.PaidTotal) != snapshot.PaidBeforeKurus)
            return Conflict(ChangedMessage);

        // The group is re-checked only when the snapshot names one and a bill group repository is
        // available. The group's current remainder must still equal the snapshot's payment amount.
        if (snapshot.BillGroupId is { } groupId && billGroups is not null)
        {
            var ledger = await BillGroupLedger.LoadAsync(billGroups, saleId, false, ct).ConfigureAwait(false);
            var group = ledger.FindGroup(groupId);
            if (group is null || group.IsPaid || FiscalUnits.ToKurus(ledger.GroupRemaining(groupId)) != snapshot.AmountKurus)
                return Conflict(ChangedMessage);
        }
        // The result of the shared retry is returned unchanged once all snapshot checks pass.
        return retried;
    }

    /// <summary>
    /// Wraps a message as a Conflict failure, so conflict returns stay one line throughout the
    /// class.
    /// </summary>
    private static Result<FiscalPrepareResult> Conflict(string message)
        => Result.Failure<FiscalPrepareResult>(Error.Conflict(message));

    /// <summary>Bir satırın PAYI; <see cref="Whole"/> → orijinal kalem.</summary>
    private sealed record Part(SaleItem Item, decimal Quantity, decimal Net, decimal Discount)
    {
        /// <summary>Pay tüm kalem mi (qty+net+discount aynı)? Tam paylar kalemin kendi satırıyla fişe girer.</summary>
        public bool Whole => Quantity == Item.Quantity && Net == Item.LineTotal && Discount == Item.LineDiscount;
    }
}
