/*
 * Prepares a ready-to-pay cart for the fiscal device without issuing a receipt. It works out which
 * channel the current terminal uses (Agent or TSM), plans the sale through CheckoutSaleService,
 * turns the sale lines and payments into a FiscalBasket, and stores it as a Pending
 * FiscalTransaction. ExecuteAsync runs each write inside FiscalHelpers.WriteAsync with the unit of
 * work. A retry request skips planning and renews the basket ID of an existing Pending transaction
 * instead. Both paths lock the open shift and refuse while another transaction on the same
 * terminal is still awaiting a device answer.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Ödeme ekranı akışı: ödemesi hazır sepet ÖKC için hazırlanır — <b>FİŞ YOK</b>. Kanal, kasanın ÖKC moduna göre
/// belirlenir (Agent ya da TSM).
/// </summary>
public sealed class PrepareFiscalCheckoutService
{
    private readonly IUnitOfWork _uow;
    private readonly CheckoutSaleService _checkout;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly IFiscalDeviceRepository _devices;
    private readonly IFiscalCatalogRepository _catalog;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly ILogger<PrepareFiscalCheckoutService> _logger;
    /// <summary>
    /// These dependencies are optional. Without them, a TSM-mode terminal is rejected, no section
    /// maps are passed to the resolver, payments carry no method name, and DateTime.UtcNow replaces
    /// the clock.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IPaymentMethodRepository? _paymentMethods;
    private readonly IFiscalSectionMapRepository? _maps;
    private readonly IClock? _clock;
    private readonly TsmFiscalService? _tsm;
    /// <summary>
    /// ResolveChannelAsync returns this conflict text when a TSM terminal already has an order
    /// waiting on the device and the caller did not allow concurrent TSM orders.
    /// </summary>
    public const string TsmBusyMessage = "Bu kasada cihazda bekleyen bir TSM siparişi var; cihazda ödeyin ya da bekleyen işlemlerden vazgeçin, sonra tekrar deneyin.";

    public PrepareFiscalCheckoutService(
        IUnitOfWork uow, CheckoutSaleService checkout, IFiscalTransactionRepository transactions,
        IFiscalDeviceRepository devices, IFiscalCatalogRepository catalog, ICashSessionRepository cashSessions,
        IPosSession session, ILogger<PrepareFiscalCheckoutService> logger,
        ITerminalRepository? terminals = null, IPaymentMethodRepository? paymentMethods = null,
        IFiscalSectionMapRepository? maps = null, IClock? clock = null,
        TsmFiscalService? tsm = null)
    {
        _tsm = tsm; _maps = maps; _clock = clock;
        _uow = uow; _checkout = checkout; _transactions = transactions; _devices = devices; _catalog = catalog;
        _cashSessions = cashSessions; _session = session; _logger = logger;
        _terminals = terminals; _paymentMethods = paymentMethods;
    }

    /// <summary>Ödemesi hazır sepeti ÖKC için hazırlar — fişsiz; yeniden deneme isteğinde mevcut işlemi yeniler.</summary>
    public Task<Result<FiscalPrepareResult>> ExecuteAsync(FiscalCheckoutRequest request, CancellationToken ct = default)
    {
        // A retry is checked before the empty-cart and cashier checks, so a retry request needs no
        // lines. The "Sale" kind means this entry point only retries sale transactions.
        if (request.RetryTransactionId is { } retryId)
            return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC yeniden deneme", () => RetryAsync(retryId, "Sale", ct), ct);
        if (request.Lines.Count == 0)
            return Task.FromResult(Result.Failure<FiscalPrepareResult>(Error.Validation("Sepet boş")));
        if (_session.UserId is null)
            return Task.FromResult(Result.Failure<FiscalPrepareResult>(Error.Validation("Aktif kasiyer yok")));

        return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC sepet hazırlama", () => PrepareAsync(request, ct), ct);
    }

    private async Task<Result<FiscalPrepareResult>> PrepareAsync(FiscalCheckoutRequest request, CancellationToken ct)
    {
        // Passing false means any TSM order still waiting on this terminal blocks a new
        // preparation.
        var ch = await ResolveChannelAsync(false, ct);
        if (ch.IsFailure) return Result.Failure<FiscalPrepareResult>(ch.Error);
        var target = ch.Value;
        var terminalId = target.Terminal;
        var sections = target.Sections;

        var planR = await _checkout.PlanAsync(
            request.Lines, request.Payments, request.CartDiscount, CheckoutSaleService.NormalizeNote(request.Note), ct, request.PriceListId);
        if (planR.IsFailure) return Result.Failure<FiscalPrepareResult>(planR.Error);
        var plan = planR.Value.Plan;

        // Runs only after planning succeeds, because the catalog check works on the resulting plan
        // and the same price list.
        var catalog = await _checkout.CheckCatalogAsync(plan, request.PriceListId, ct);
        if (catalog.IsFailure) return Result.Failure<FiscalPrepareResult>(catalog.Error);

        // The on-account result can carry a TaxNo, which is passed to the basket builder as the
        // buyer's tax number.
        var onAccount = await _checkout.CheckOnAccountAsync(plan.Payments, ct);
        if (onAccount.IsFailure) return Result.Failure<FiscalPrepareResult>(onAccount.Error);

        // Combo başlığı gerçek ürün değil — mallar ve hizmetler olarak cihaza inmez, satırları iner
        var lines = await BuildLinesAsync(
            plan.Items.Where(i => !i.IsComboHeader).ToList(), sections, terminalId, ct, target.IsTsm);
        if (lines.IsFailure) return Result.Failure<FiscalPrepareResult>(lines.Error);

        // Both IDs are created before building because the basket embeds them and the transaction
        // stores the same values.
        var transactionId = Guid.NewGuid();
        var basketId = Guid.NewGuid();
        var basket = FiscalBasketBuilder.Build(
            transactionId, basketId, lines.Value, 0m, plan.GrandTotal,
            await BuildPaymentsAsync(plan.Payments, ct), onAccount.Value?.TaxNo, plan.Note, target.IsTsm);
        if (basket.IsFailure) return Result.Failure<FiscalPrepareResult>(basket.Error);

        // The Request snapshot (version 1) keeps the full plan and price list alongside the
        // serialized basket. Attempts starts at 1 and retries increase it.
        var transaction = new FiscalTransaction
        {
            Id = transactionId,
            TerminalId = terminalId,
            BranchId = plan.BranchId,
            CashierId = plan.CashierId,
            Kind = "Sale",
            Status = FiscalTransactionStatus.Pending,
            BasketId = basketId,
            DeviceSerialNo = target.DeviceSerialNo,
            TotalKurus = basket.Value.TotalKurus,
            Request = FiscalJson.Serialize(new FiscalCheckoutSnapshot(1, plan, request.PriceListId)),
            Basket = FiscalJson.Serialize(basket.Value),
            Attempts = 1,
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId
        };
        // The channel is stamped before the insert so the TSM order number and name are saved in
        // the same row. For Agent targets Channel stays null, and the log and result report it as
        // "Agent".
        await StampChannelAsync(transaction, target, no => $"Satış {no}", ct);
        await _transactions.InsertAsync(transaction, ct);

        _logger.LogInformation(
            "ÖKC sepeti hazırlandı: {TransactionId}, Toplam={Total} kuruş, Satır={Lines}, Kanal={Channel}",
            transactionId, basket.Value.TotalKurus, basket.Value.Lines.Count, transaction.Channel ?? "Agent");

        return Result.Success(ToPrepareResult(transaction, basket.Value));
    }

    /// <summary>
    /// A null Channel is reported as "Agent"; the TSM order fields are null in that case.
    /// </summary>
    internal static FiscalPrepareResult ToPrepareResult(FiscalTransaction tx, FiscalBasket basket) =>
        new(tx.Id, basket, tx.Channel ?? "Agent", tx.TsmOrderName, tx.TsmOrderNo);

    /// <summary>TSM kanalında işleme sipariş numarası ve adı verilir.</summary>
    internal async Task StampChannelAsync(FiscalTransaction tx, FiscalChannelTarget target, Func<int, string> name, CancellationToken ct)
    {
        // Leaves the transaction unchanged for Agent targets or when no TSM service is registered.
        // ResolveChannelAsync already rejects TSM mode in the second case.
        if (!target.IsTsm || _tsm is null) return;
        var orderNo = await _tsm.NextOrderNoAsync(ct);
        tx.Channel = "Tsm";
        tx.TsmOrderNo = orderNo;
        // The caller supplies the display name. PrepareAsync turns order number 42 into "Satış
        // 42".
        tx.TsmOrderName = name(orderNo);
    }

    /// <summary>Kasa → TSM kanalı; değilse ÖKC Agent kanalı (agent/cihaz doğrulanır).</summary>
    internal async Task<Result<FiscalChannelTarget>> ResolveChannelAsync(bool allowConcurrentTsm, CancellationToken ct)
    {
        // Fails when the session cannot be tied to a terminal. Nothing is locked before this
        // point.
        var terminalId = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct);
        if (terminalId is not { } terminal)
            return FailChannel("Bu oturum bir kasaya bağlı değil; önce vardiya açın.");

        // The open shift is read with a lock (the true flag) before the fiscal mode is consulted,
        // so preparation cannot proceed against a shift that is being closed.
        if (await LockOpenShiftAsync(ct) is { } locked) return Result.Failure<FiscalChannelTarget>(locked);

        var mode = await _catalog.GetTerminalFiscalModeAsync(terminal, ct);
        // The mode is compared as an exact string. Anything other than "Tsm" or "Agent", including
        // null, falls through to the "mode off" failure.
        if (mode == "Tsm")
        {
            if (_tsm is null) return FailChannel("TSM kanalı bu sunucuda etkin değil.");
            var tsmTarget = await _tsm.ResolveTargetAsync(terminal, _session.BranchId, ct);
            if (tsmTarget.IsFailure) return Result.Failure<FiscalChannelTarget>(tsmTarget.Error);
            // Only callers passing allowConcurrentTsm = true skip the busy check. PrepareAsync
            // always passes false.
            if (!allowConcurrentTsm && await DeviceBusyAsync(terminal, null, ct))
                return Result.Failure<FiscalChannelTarget>(Error.Conflict(TsmBusyMessage));
            // A TSM target has no device and no sections, which is why BuildLinesAsync is called
            // with sectionsOptional set for TSM.
            return Result.Success(new FiscalChannelTarget(terminal, mode, null, [], tsmTarget.Value));
        }

        if (mode != "Agent")
            return FailChannel("Bu kasada ÖKC modu kapalı.");

        var device = await _devices.GetByTerminalAsync(terminal, ct);
        // A device with no stored sections deserializes to an empty list. That case is rejected
        // the same way as a missing device, because line section resolution needs at least one
        // section.
        var sections = FiscalJson.Deserialize<List<FiscalSection>>(device?.Sections) ?? [];
        if (device is null || sections.Count == 0)
            return FailChannel("ÖKC tanınmıyor: ÖKC Agent'ı çalıştırıp cihaz bilgisini (kısımları) eşitleyin.");
        // For Agent terminals any transaction still awaiting the device blocks a new basket. The
        // conflict message warns that the same amount could otherwise be charged twice.
        if (await DeviceBusyAsync(terminal, null, ct))
            return Result.Failure<FiscalChannelTarget>(Error.Conflict(
                "Bu kasada bir ÖKC işlemi cihazda sürüyor olabilir (sonucu henüz gelmedi). Cihazdaki işlem bitince ya da " +
                "birkaç dakika sonra tekrar deneyin; aksi hâlde aynı tutar iki kez tahsil edilebilir."));

        return Result.Success(new FiscalChannelTarget(terminal, mode, device, sections, null));
    }

    /// <summary>Açık vardiyayı kilitli okur; açık vardiya yoksa vardiya hatası döner.</summary>
    private async Task<Error?> LockOpenShiftAsync(CancellationToken ct) =>
        await CurrentShift.FindAsync(_cashSessions, _terminals, _session, true, ct) is null
            ? Error.ShiftRequired()
            : null;

    /// <summary>
    /// Kasada cihaz cevabı bekleyen açık işlem varsa true (TSM dahil).
    /// <paramref name="exceptTransactionId"/>: verilen işlem sayılmaz.
    /// </summary>
    private async Task<bool> DeviceBusyAsync(Guid terminal, Guid? exceptTransactionId, CancellationToken ct)
    {
        // One timestamp is used for every transaction, so all are judged against the same moment
        // by AwaitingDevice.
        var now = _clock?.UtcNow ?? DateTime.UtcNow;
        var open = await _transactions.ListOpenByTerminalAsync(terminal, ct);
        // exceptTransactionId excludes the transaction being retried, so it does not count as
        // blocking itself.
        return open.Any(t => (exceptTransactionId is null || t.Id != exceptTransactionId)
                             && FiscalHelpers.AwaitingDevice(t, now));
    }

    internal async Task<Result<FiscalPrepareResult>> RetryAsync(Guid transactionId, string expectedKind, CancellationToken ct)
    {
        // The row is locked for update, so two concurrent retries of the same transaction run one
        // after the other.
        var tx = await _transactions.LockForUpdateAsync(transactionId, ct);
        if (tx is null) return Result.Failure<FiscalPrepareResult>(Error.NotFound("ÖKC işlemi"));
        if (tx.Kind != expectedKind)
            return Result.Failure<FiscalPrepareResult>(Error.Conflict("Bu ÖKC işlemi bu uçtan yeniden denenemez."));
        if (await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals, tx, ct) is { } own)
            return Result.Failure<FiscalPrepareResult>(own);
        // Only a transaction still in Pending can be retried. Any later status is final for this
        // path.
        if (tx.Status != FiscalTransactionStatus.Pending)
            return Result.Failure<FiscalPrepareResult>(Error.Conflict($"ÖKC işlemi {tx.Status} durumunda; yeniden denenemez."));
        // The shift lock is taken only after the kind, ownership and status checks have passed.
        if (await LockOpenShiftAsync(ct) is { } error) return Result.Failure<FiscalPrepareResult>(error);
        // TSM transactions are never retried here; the message says the server sends the waiting
        // order on its own.
        if (tx.IsTsm)
            return Result.Failure<FiscalPrepareResult>(Error.Conflict(
                "TSM işlemi yeniden denenmez: sipariş cihazda bekler ve sunucu otomatik gönderir. Durumu izleyin ya da vazgeçin."));
        // Blocks when this transaction itself is still awaiting a device answer, or when another
        // open transaction on its terminal is.
        if (FiscalHelpers.AwaitingDevice(tx, _clock?.UtcNow ?? DateTime.UtcNow)
            || await DeviceBusyAsync(tx.TerminalId, transactionId, ct))
            return Result.Failure<FiscalPrepareResult>(Error.Conflict(
                "Bu kasada bir ÖKC işlemi cihazda sürüyor olabilir (sonucu henüz gelmedi). Cihazdaki işlem bitince ya da " +
                "birkaç dakika sonra tekrar deneyin; aksi hâlde aynı tutar iki kez tahsil edilebilir."));

        // A basket that cannot be read throws instead of returning a failure Result.
        var basket = FiscalJson.Deserialize<FiscalBasket>(tx.Basket)
                     ?? throw new InvalidOperationException("ÖKC sepeti okunamadı.");
        // Only the basket ID changes; lines, payments and totals stay as first prepared. The
        // transaction's BasketId and stored JSON are updated to match.
        basket = basket with { BasketId = Guid.NewGuid() };
        tx.BasketId = basket.BasketId;
        tx.Basket = FiscalJson.Serialize(basket);
        // The attempt count goes up and the previous error is cleared, so the row looks like a
        // fresh pending attempt.
        tx.Attempts++;
        tx.Error = null;
        tx.UpdatedBy = _session.UserId;
        await _transactions.UpdateAsync(tx, ct);

        // The channel is fixed to "Agent" because TSM transactions were rejected above.
        return Result.Success(new FiscalPrepareResult(tx.Id, basket, "Agent", null, null));
    }

    /// <summary>Perakende satır → ÖKC satırı (KDV/kısım çözümleme); hatalı satır yüzünden hazırlık durur.</summary>
    internal async Task<Result<IReadOnlyList<FiscalLineInput>>> BuildLinesAsync(
        IReadOnlyList<Domain.Sales.SaleItem> items, IReadOnlyList<FiscalSection> sections, Guid terminal,
        CancellationToken ct, bool sectionsOptional = false)
    {
        var maps = _maps is null ? null : await _maps.ListByTerminalAsync(terminal, ct);
        // Product info is fetched once for the distinct product IDs. A product missing from the
        // result leaves product null, and its barcode, section and category fall back to null.
        var products = await _catalog.ListProductInfoAsync(items.Select(i => i.ProductId).Distinct().ToList(), ct);
        var productById = products.ToDictionary(p => p.ProductId);
        var unitCodes = await _catalog.ListUnitCodesAsync(items.Select(i => i.UnitId).Distinct().ToList(), ct);
        var lines = new List<FiscalLineInput>(items.Count);
        foreach (var item in items)
        {
            // The tax rate is converted to basis points. A rate the converter cannot express stops
            // the whole preparation, not just this line.
            if (FiscalUnits.ToRateBp(item.TaxRate) is not { } rate)
                return Result.Failure<IReadOnlyList<FiscalLineInput>>(
                    Error.Validation($"{item.ProductNameSnapshot}: KDV oranı ({item.TaxRate}) ÖKC'ye gönderilemez."));

            productById.TryGetValue(item.ProductId, out var product);
            // With sectionsOptional (the TSM channel) no resolution runs: the product's own
            // section number is used, or 0 when absent. Otherwise the resolver can fail and abort
            // the basket.
            var section = sectionsOptional
                ? Result.Success(product?.FiscalSectionNo ?? 0)
                : FiscalSectionResolver.Resolve(new FiscalSectionQuery(
                    item.ProductNameSnapshot, rate, product?.IsFixedPrice == true, product?.FiscalSectionNo, product?.CategoryId),
                    sections, maps);
            if (section.IsFailure) return Result.Failure<IReadOnlyList<FiscalLineInput>>(section.Error);

            // birim fiyat her zaman KDV dahil gönderilir
            var unitTotal = item.TaxInclusive ? item.UnitPrice : item.UnitPrice * (1m + item.TaxRate);
            // The gross line amount is LineTotal + LineDiscount, so a 90 line with a 10 discount
            // is sent as 100 with discount 10. Units without a known code default to "ADET".
            lines.Add(new FiscalLineInput(
                item.ProductNameSnapshot, item.BarcodeUsed ?? product?.Barcode, item.Quantity,
                unitCodes.TryGetValue(item.UnitId, out var unitName) ? unitName : "ADET",
                unitTotal, item.LineTotal + item.LineDiscount, item.LineDiscount, rate, section.Value));
        }
        return Result.Success<IReadOnlyList<FiscalLineInput>>(lines);
    }

    /// <summary>Perakende ödeme → sepet ödemesi (cihaz ödeme kodu, kuruş tutarı, tip adı, yemek kartı operatörü).</summary>
    internal async Task<IReadOnlyList<FiscalBasketPayment>> BuildPaymentsAsync(IReadOnlyList<PaymentDto> payments, CancellationToken ct)
    {
        // Payment method definitions are loaded only when at least one payment references a method
        // and the repository is available.
        Dictionary<Guid, PaymentMethodDef>? defs = null;
        if (_paymentMethods is not null && payments.Any(p => p.PaymentMethodId is not null))
        {
            var all = await _paymentMethods.ListAsync(ct);
            defs = all.ToDictionary(m => m.Id);
        }
        return payments.Select((p, index) =>
        {
            PaymentMethodDef? def = null;
            if (p.PaymentMethodId is { } id) defs?.TryGetValue(id, out def);
            // An operator code is attached only to meal-card methods; every other kind gets null.
            var operatorCode = def is { Kind: "MealCard" } ? def.OperatorCode : null;
            // Amounts are converted to kuruş, and payments are numbered in their given order
            // starting at 1.
            return new FiscalBasketPayment(FiscalPaymentMapper.ToFiscal(p.Method), FiscalUnits.ToKurus(p.Amount),
                def?.Name, operatorCode, index + 1);
        }).ToList();
    }

    private static Result<FiscalPrepareResult> Fail(string message) => Result.Failure<FiscalPrepareResult>(Error.Validation(message));
    internal static Result<FiscalChannelTarget> FailChannel(string message) => Result.Failure<FiscalChannelTarget>(Error.Validation(message));
}
