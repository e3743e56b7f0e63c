/*
 * Records a quick counter sale as a single database transaction. ExecuteAsync runs cheap input
 * checks, opens the transaction, applies the fiscal gate, then calls PlanAsync. PlanAsync
 * validates the request, expands combos, prices modifiers, caps discounts, matches payments to the
 * total and finds the open shift. After that come the idempotency replay check, CheckCatalogAsync
 * for stale prices and manual markdowns, and WriteAsync, which inserts the sale, items, stock
 * movements, payments and customer balance changes before ExecuteAsync commits. Every failure
 * after the transaction begins ends in a rollback. Optional collaborators left null either skip
 * their step or make the matching feature fail as unsupported.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.GiftCards;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Security;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Tek atomik satış kaydı (bakkal/hızlı satış): doğrulama, fiyatlama, stok, ödeme ve veresiye
/// yazımı tek transaction'da yapılır.
/// </summary>
public sealed class CheckoutSaleService
{
    /// <summary>
    /// Unit of work whose transaction ExecuteAsync begins, commits or rolls back; WriteAsync writes
    /// through the repositories inside that open transaction and never commits itself.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IPaymentRepository _payments;
    private readonly ITaxRepository _taxes;
    private readonly IPosSession _session;
    private readonly ISaleNumberGenerator _numbers;
    private readonly IClock _clock;
    private readonly ICashSessionRepository _cashSessions;
    /// <summary>
    /// Optional; passed through to the fiscal gate and to the open-shift lookup.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _stockLevels;
    private readonly ICustomerRepository _customers;
    private readonly ILogger<CheckoutSaleService> _logger;
    /// <summary>
    /// When null, any payment carrying a PaymentMethodId fails in PlanAsync as not found or
    /// inactive.
    /// </summary>
    private readonly IPaymentMethodRepository? _paymentMethods;
    /// <summary>
    /// When null, a request id is only checked for Guid.Empty; no payload hash is computed and no
    /// replay is looked up or recorded.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly LoyaltyLedgerHooks? _loyalty;
    /// <summary>
    /// Modifier support needs both this resolver and _itemModifiers; if either is null, lines with
    /// modifier options are rejected.
    /// </summary>
    private readonly ModifierResolver? _modifiers;
    private readonly ISaleItemModifierRepository? _itemModifiers;
    /// <summary>
    /// When null, CheckCatalogAsync returns success at once, so neither the list-price check nor
    /// the manual-markdown discount cap runs.
    /// </summary>
    private readonly IMenuCatalogRepository? _menuCatalog;
    /// <summary>
    /// When null, no cashier discount cap is enforced, neither in PlanAsync nor in
    /// CheckCatalogAsync.
    /// </summary>
    private readonly IReportSettingsRepository? _reportSettings;
    private readonly ICurrentUser? _currentUser;
    private readonly IFiscalCatalogRepository? _fiscalCatalog;
    /// <summary>
    /// When null, gift card payments are rejected in PlanAsync, and WriteAsync skips pre-locking.
    /// </summary>
    private readonly GiftCardPaymentHooks? _giftCards;
    /// <summary>
    /// When null, any cart line carrying combo option ids is rejected in PlanAsync.
    /// </summary>
    private readonly ComboExpander? _combos;

    /// <summary>
    /// The first thirteen dependencies are required; every later parameter defaults to null and
    /// turns its feature off.
    /// </summary>
    public CheckoutSaleService(IUnitOfWork uow, ISaleRepository sales, ISaleItemRepository items,
        IPaymentRepository payments, ITaxRepository taxes, IPosSession session, ISaleNumberGenerator numbers,
        IClock clock, ICashSessionRepository cashSessions, IStockMovementRepository movements, IStockLevelRepository stockLevels,
        ICustomerRepository customers, ILogger<CheckoutSaleService> logger, IPaymentMethodRepository? paymentMethods = null,
        IIdempotencyStore? idempotency = null, ModifierResolver? modifiers = null,
        ISaleItemModifierRepository? itemModifiers = null, IMenuCatalogRepository? menuCatalog = null,
        LoyaltyLedgerHooks? loyalty = null,
        ITerminalRepository? terminals = null, IReportSettingsRepository? reportSettings = null,
        ICurrentUser? currentUser = null, IFiscalCatalogRepository? fiscalCatalog = null,
        GiftCardPaymentHooks? giftCards = null, ComboExpander? combos = null)
    {
        _giftCards = giftCards;
        _combos = combos;
        _terminals = terminals;
        _fiscalCatalog = fiscalCatalog;
        _reportSettings = reportSettings;
        _currentUser = currentUser;
        _uow = uow; _sales = sales; _items = items; _payments = payments; _taxes = taxes;
        _session = session; _numbers = numbers; _clock = clock; _cashSessions = cashSessions;
        _movements = movements; _stockLevels = stockLevels; _customers = customers; _logger = logger;
        _paymentMethods = paymentMethods;
        _idempotency = idempotency;
        _modifiers = modifiers;
        _itemModifiers = itemModifiers;
        _menuCatalog = menuCatalog;
        _loyalty = loyalty;
    }

    /// <summary>
    /// Returns the Id of the new sale. On a replay with the same request id and identical payload,
    /// it returns the Id recorded for that earlier request instead.
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(IReadOnlyList<CartLineDto> lines, IReadOnlyList<PaymentDto> payments,
        decimal cartDiscount = 0m, string? note = null, CancellationToken ct = default, Guid? requestId = null,
        Guid? priceListId = null)
    {
        // A null requestId means no idempotency. Only an explicit Guid.Empty is rejected.
        if (requestId is Guid nil && nil == Guid.Empty)
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        // These checks run before any transaction is opened, so rejecting a malformed cart costs
        // no database work; PlanAsync repeats most of them.
        if (lines.Count == 0)
            return Result.Failure<Guid>(Error.Validation("Sepet boş"));
        if (_session.UserId is null)
            return Result.Failure<Guid>(Error.Validation("Aktif kasiyer yok"));
        if (lines.Any(l => l.Note?.Trim().Length > 200))
            return Result.Failure<Guid>(Error.Validation("Kalem notu en fazla 200 karakter olabilir."));
        // System products such as the service charge and cover fee are computed from settings, so
        // a cart that sends them directly is refused.
        if (lines.Any(l => SystemProducts.IsSystem(l.ProductId)))
            return Result.Failure<Guid>(Error.Validation(
                "Servis ücreti ve kuver adisyona elle eklenemez; ayarlara göre otomatik hesaplanır."));

        var normalizedNote = NormalizeNote(note);
        // The hash covers the trimmed note, so notes differing only in surrounding whitespace ("
        // tea " and "tea") hash alike. The hash stays null unless both a request id and a store
        // are present.
        var payloadHash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(new { lines, payments, cartDiscount, note = normalizedNote, priceListId })
            : null;

        // The transaction starts before the fiscal gate so that every later read and write,
        // including the replay lookup, happens inside it.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // A non-null error from the fiscal gate blocks the sale; the transaction is rolled
            // back even though nothing has been written yet.
            if (await FiscalHelpers.CheckNoAgentModeAsync(_fiscalCatalog, _session, _cashSessions, _terminals, ct)
                    .ConfigureAwait(false) is { } fiscalGate)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(fiscalGate);
            }

            var planned = await PlanAsync(lines, payments, cartDiscount, normalizedNote, ct, priceListId).ConfigureAwait(false);
            if (planned.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(planned.Error);
            }
            var (plan, openShift) = planned.Value;

            // The replay lookup comes after planning, so a retried request whose cart now fails
            // validation gets the validation error rather than the earlier result.
            if (requestId is Guid id && _idempotency is not null)
            {
                var replay = await _idempotency.TryGetAsync("sale.checkout", id, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    // Matching hash: the earlier sale Id is returned and nothing is written. A
                    // different hash for the same id is a Conflict.
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            // Geç güncelleme algısı: istemci eski listeden sepet yolladıysa satış reddedilir.
            var catalog = await CheckCatalogAsync(plan, priceListId, ct).ConfigureAwait(false);
            if (catalog.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(catalog.Error);
            }

            var written = await WriteAsync(plan, openShift, fiscal: null, enforceCustomerRules: true, ct: ct).ConfigureAwait(false);
            if (written.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(written.Error);
            }
            var sale = written.Value;
            // The idempotency record is written in the same transaction as the sale, so the commit
            // makes both visible together. payloadHash is non-null here because the same two
            // conditions produced it.
            if (requestId is Guid id2 && _idempotency is not null)
            {
                await _idempotency.RecordAsync("sale.checkout", id2, payloadHash!, sale.Id, ct).ConfigureAwait(false);
            }
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Bakkal satışı kaydedildi: {Number}, GrandTotal={Grand}, ÖdemeAdedi={Count}",
                sale.Number, sale.GrandTotal, plan.Payments.Count);
            return Result.Success(sale.Id);
        }
        catch (System.Data.Common.DbException dbEx) when (dbEx.SqlState == "23505"
            && requestId is not null && _idempotency is not null && IdempotencyConstraint.IsViolation(dbEx))
        {
            // İki eşzamanlı isteğin talep anahtarı çakıştı: biri kazandı, diğerine kazananın kaydı dönülür.
            return await ResolveRaceAsync("sale.checkout", requestId.Value, payloadHash!, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and rolled back with CancellationToken.None, so an
            // already-cancelled ct cannot stop the rollback; the caller sees only a generic error.
            _logger.LogError(ex, "Bakkal satışı kaydedilirken hata.");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>Satış notu; boşluklar kırpılır, boşsa null.</summary>
    internal static string? NormalizeNote(string? note) =>
        string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    /// <summary>
    /// Girdi doğrulaması + fiyatlama + iskonto ve ödeme toplamı kontrolü. Yazma yok.
    /// Çıktı: kalemlerle <see cref="CheckoutPlan"/> ve açık vardiya.
    /// </summary>
    internal async Task<Result<(CheckoutPlan Plan, CashSession Shift)>> PlanAsync(IReadOnlyList<CartLineDto> lines,
        IReadOnlyList<PaymentDto> payments, decimal cartDiscount, string? normalizedNote,
        CancellationToken ct, Guid? priceListId = null)
    {
        // PlanAsync repeats these checks so that it does not depend on ExecuteAsync's pre-checks;
        // cashierId captured here goes into the plan.
        if (lines.Count == 0) return Bad("Sepet boş");
        if (_session.UserId is not { } cashierId) return Bad("Aktif kasiyer yok");
        if (lines.Any(l => l.Note?.Trim().Length > 200)) return Bad("Kalem notu en fazla 200 karakter olabilir.");

        // Ondalık girişleri (iki basamak üstü) reddedilir; sessiz yuvarlama yok.
        if (!SaleMoney.TryNormalizePayments(payments, out payments))
            return Bad("Tutar en fazla iki ondalık basamak içerebilir.");
        // Döviz ödemesi normal satışta alınamaz — adisyon tahsilatına yönlendirilir.
        if (ForeignCash.RejectIfAny(payments) is { } fxNote)
            return Bad("Döviz ile ödeme bu işlemde kullanılamaz; yalnız masa/adisyon tahsilatında alınır.");

        foreach (var p in payments)
        {
            // Enum.IsDefined rejects numeric values cast into PaymentMethod that match no declared
            // member.
            if (!Enum.IsDefined(p.Method)) return Bad("Ödeme yöntemi geçersiz");
            if (p.Amount <= 0m) return Bad("Ödeme tutarı sıfırdan büyük olmalı");
            // For gift cards only the shape of the payment is validated here; the balance is
            // consumed later in WriteAsync. The continue skips the custom-payment-type checks
            // below.
            if (p.Method == PaymentMethod.GiftCard)
            {
                if (_giftCards is null) return Bad("Hediye kartı bu kurulumda desteklenmiyor.");
                if (GiftCardPaymentHooks.ValidateShape(p) is { } gcShape) return Bad(gcShape.Message);
                continue;
            }
            // A custom payment type must travel as Voucher and must resolve to an active
            // definition. A missing repository yields a null definition and therefore the same
            // rejection.
            if (p.PaymentMethodId is not null)
            {
                if (p.Method != PaymentMethod.Voucher)
                    return Bad("Özel ödeme tipi Voucher yöntemiyle gönderilmeli");
                var definition = _paymentMethods is null
                    ? null
                    : await _paymentMethods.GetByIdAsync(p.PaymentMethodId.Value, ct).ConfigureAwait(false);
                if (definition is null || !definition.IsActive)
                    return Bad("Ödeme tipi bulunamadı ya da pasif");
            }
        }

        // Kombo kalemleri yayılır; yayılan liste fiyatlamaya gider.
        IReadOnlyList<int>? originIndex = null;
        // Expanded combo lines replace the input for all later steps. originIndex is kept only
        // when the expanded lines still carry combo option ids; otherwise it stays null.
        if (_combos is not null)
        {
            var expanded = await _combos.ExpandAsync(lines, _session.BranchId, _clock.UtcNow, priceListId, ct)
                .ConfigureAwait(false);
            if (expanded.IsFailure) return Result.Failure<(CheckoutPlan, CashSession)>(expanded.Error);
            lines = expanded.Value.Lines;
            if (lines.Any(l => l.ComboOptionIds is { Count: > 0 }))
                originIndex = expanded.Value.OriginIndex;
        }
        else if (lines.Any(l => l.ComboOptionIds is { Count: > 0 }))
        {
            return Bad("Kombo satışı bu kurulumda desteklenmiyor.");
        }

        // Taxes are indexed by Id so each line's TaxId can be checked; ToDictionary throws if the
        // list contains duplicate Ids.
        var taxesById = (await _taxes.ListAsync(ct).ConfigureAwait(false)).ToDictionary(t => t.Id);
        foreach (var l in lines)
        {
            // A zero unit price is allowed, but a zero or negative quantity is not.
            if (l.Quantity <= 0 || l.UnitPrice < 0) return Bad("Kalem adedi sıfırdan büyük, fiyatı sıfır veya üzerinde olmalıdır.");
            // At most four decimal places: 1.2345 passes, 1.23456 is rejected.
            if (!QuantityRules.HasValidScale(l.Quantity)) return Bad("Kalem adedi en fazla 4 ondalık basamak olabilir.");
            if (!taxesById.ContainsKey(l.TaxId)) return Bad($"Vergi tanımı bulunamadı: {l.TaxId}");
        }
        var resolvedModifiers = await ResolveModifiersAsync(lines, ct).ConfigureAwait(false);
        if (resolvedModifiers.IsFailure) return Result.Failure<(CheckoutPlan, CashSession)>(resolvedModifiers.Error);
        // Modifier prices are applied on top of the expanded lines; the lines, resolved modifiers
        // and priced result stay index-aligned.
        var modifierResult = ModifierResolver.ApplyPrices(lines, resolvedModifiers.Value);
        if (modifierResult.IsFailure) return Result.Failure<(CheckoutPlan, CashSession)>(modifierResult.Error);

        // The pricer yields per-line items plus gross, discount, tax and grand totals for the
        // whole cart.
        var pricedResult = CheckoutPricer.Price(lines, modifierResult.Value, resolvedModifiers.Value, cartDiscount, taxesById);
        if (pricedResult.IsFailure) return Result.Failure<(CheckoutPlan, CashSession)>(pricedResult.Error);
        var cart = pricedResult.Value;

        // Worked example of the cap: GrossTotal 200.00 and a 10% limit allow 20.00. Line discounts
        // 15.00 plus cart discount 5.00 pass (20.00 - 20.00 = 0), while 20.01 fails. The check is
        // skipped when no limit is set, the gross is zero, or the role has discount.unlimited; a
        // null current user never counts as unlimited.
        if (_reportSettings is not null)
        {
            var maxPercent = (await _reportSettings.GetEffectiveAsync(_session.BranchId, ct)
                .ConfigureAwait(false))?.MaxCashierDiscountPercent;
            var unlimited = _currentUser?.Role is { } discountRole
                && Capabilities.Has(discountRole, "discount.unlimited");
            if (maxPercent is { } max && !unlimited && cart.GrossTotal > 0m
                && cart.LineDiscountTotal + cart.CartDiscount - decimal.Round(cart.GrossTotal * max / 100m, 2) > 0.005m)
                return Result.Failure<(CheckoutPlan, CashSession)>(Error.Forbidden(
                    $"İskonto en fazla %{max:0.##} olabilir; daha yüksek iskonto için yönetici yetkisi gerekir."));
        }

        // Only a zero-total cart may be paid with no payments.
        if (payments.Count == 0 && cart.GrandTotal != 0m) return Bad("Ödeme yok");
        var paid = payments.Sum(p => p.Amount);
        // Amounts are already normalized to two decimals, so the half-cent tolerance in effect
        // demands an exact match: paying 99.99 against 100.00 fails.
        if (Math.Abs(paid - cart.GrandTotal) > 0.005m) return Bad($"Ödeme toplamı ({paid:0.00}) tutarla ({cart.GrandTotal:0.00}) eşleşmiyor");
        // All credit payments that name a customer must name the same one. A credit payment
        // without a customer passes here and is rejected later in WriteAsync.
        if (payments.Where(p => p.Method == PaymentMethod.Credit && p.CustomerId is not null).Select(p => p.CustomerId!.Value).Distinct().ToList() is { Count: > 1 })
            return Bad("Veresiye ödemeleri aynı müşteriye ait olmalı");
        // With no open shift the sale cannot be recorded, and a shift-required error is returned
        // instead of a validation error.
        var openShift = await CurrentShift.FindAsync(_cashSessions, _terminals, _session, true, ct).ConfigureAwait(false);
        if (openShift is null)
            return Result.Failure<(CheckoutPlan, CashSession)>(Error.ShiftRequired());

        // The plan keeps the expanded lines, resolved modifiers and priced items in the same
        // order, which CheckCatalogAsync and WriteAsync rely on by index.
        return Result.Success((new CheckoutPlan(lines, resolvedModifiers.Value, cart.Items, cart.SubTotal,
            cart.TaxTotal, cart.DiscountTotal, cart.GrandTotal, payments, normalizedNote, cashierId,
            _session.WarehouseId, _session.BranchId, originIndex), openShift));
    }

    /// <summary>Yazmadan önce katalog ve fiyat listesine göre kontrol; uyuşmazlıkta hata döner.</summary>
    internal async Task<Result> CheckCatalogAsync(CheckoutPlan plan, Guid? priceListId, CancellationToken ct)
    {
        // Checks the plan against the menu catalog and price list before anything is written, and
        // stamps list prices onto the items.
        if (_menuCatalog is null) return Result.Success();
        // The check runs on the plan's expanded lines at the current time, for the session's
        // branch and the requested price list.
        var check = await CatalogLineValidator.CheckAsync(_menuCatalog, plan.BaseLines, _session.BranchId, _clock.UtcNow,
            new CatalogLineValidationOptions(priceListId), ct).ConfigureAwait(false);
        // Issues are mapped back through OriginIndex before being turned into one error that asks
        // for the lines to be refreshed.
        if (check.Issues.Count > 0)
            return Result.Failure(CatalogLineValidator.ToError(ComboExpansion.Remap(plan.OriginIndex, check.Issues),
                null, "Ürün fiyatı veya bilgisi değişti; bazı kalemler güncellenmeli."));
        // Assumes Items, BaseLines and ListPrices share one index per line; each item receives its
        // list price here.
        for (var i = 0; i < plan.Items.Count; i++)
            CatalogLineValidator.StampListPrice(plan.Items[i], plan.BaseLines[i], check.ListPrices[i]);

        if (_reportSettings is not null)
        {
            // Elle fiyat düşürme (listenin altına) da iskonto sayılır ve kasiyer iskonto sınırına dahil edilir.
            // Liste fiyatı yoksa bu kurala takılmaz.
            decimal overrideDiscount = 0m;
            // Worked example: list price 10.00, entered price 8.00, quantity 3 gives a diff of
            // 6.00. For a tax-exclusive item at a rate of 0.20, 7.20 is counted; for a
            // tax-inclusive item, 6.00. Lines with no list price, or priced at or above list, add
            // nothing.
            for (var i = 0; i < plan.Items.Count; i++)
            {
                if (check.ListPrices[i] is not { } listPrice) continue;
                var raw = plan.BaseLines[i];
                if (raw.UnitPrice >= listPrice) continue;
                var diff = SaleMoney.Round((listPrice - raw.UnitPrice) * raw.Quantity);
                var discountItem = plan.Items[i];
                overrideDiscount += discountItem.TaxInclusive ? diff : SaleMoney.Round(diff * (1m + discountItem.TaxRate));
            }
            if (overrideDiscount > 0m)
            {
                var maxPercent = (await _reportSettings.GetEffectiveAsync(_session.BranchId, ct)
                    .ConfigureAwait(false))?.MaxCashierDiscountPercent;
                var unlimited = _currentUser?.Role is { } role
                    && Capabilities.Has(role, "discount.unlimited");
                // Worked example: GrandTotal 90.00, DiscountTotal 0 and markdown 10.00 give a fair
                // total of 100.00. A 5% limit allows 5.00, and 10.00 - 5.00 exceeds the tolerance,
                // so the sale is Forbidden.
                var fair = plan.GrandTotal + plan.DiscountTotal + overrideDiscount; // İskonto öncesi adil tutar
                if (maxPercent is { } max && !unlimited && fair > 0m
                    && plan.DiscountTotal + overrideDiscount - decimal.Round(fair * max / 100m, 2) > 0.005m)
                    return Result.Failure(Error.Forbidden(
                        $"İskonto en fazla %{max:0.##} olabilir (elle düşürülen fiyat dahil); daha yüksek iskonto için yönetici yetkisi gerekir."));
            }
        }
        return Result.Success();
    }

    /// <summary>Veresiye ödemelerinin müşteri kuralları yazmadan önce doğrulanır (yalnız okuma).</summary>
    internal async Task<Result<Customer?>> CheckOnAccountAsync(IReadOnlyList<PaymentDto> payments, CancellationToken ct)
    {
        // Read-only check of credit payments, grouped by customer; it returns the last customer
        // checked, or null when there are no credit payments.
        Customer? onAccountCustomer = null;
        // Credit payments without a customer fall into a null-key group and fail at once.
        foreach (var group in payments.Where(p => p.Method == PaymentMethod.Credit).GroupBy(p => p.CustomerId))
        {
            if (group.Key is not { } customerId)
                return Result.Failure<Customer?>(Error.Validation("Veresiye için müşteri seçilmeli"));
            var c = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (c is null || !c.IsActive) return Result.Failure<Customer?>(Error.Validation("Müşteri bulunamadı veya pasif"));
            if (!c.OnAccountAllowed)
                return Result.Failure<Customer?>(Error.Validation(
                    "Bu müşteri için veresiye kapalı; yönetici müşteri kartından açabilir."));
            // The limit is tested against the group's combined amount. With balance 400, limit 500
            // and two payments of 60 and 50, 510 exceeds 500 and fails. A CreditLimit of zero
            // means no limit is applied.
            var onAccountAmount = group.Sum(p => p.Amount);
            if (c.CreditLimit > 0m && c.Balance + onAccountAmount > c.CreditLimit)
                return Result.Failure<Customer?>(Error.Validation(
                    $"Veresiye limiti aşılıyor. Borç: {c.Balance:N2} / Limit: {c.CreditLimit:N2}"));
            onAccountCustomer = c;
        }
        return Result.Success(onAccountCustomer);
    }

    /// <summary>
    /// Satış/vardiya/hareket/ödeme/borç kayıtlarını yazar. Çağıran yöntem transaction'ı açar ve
    /// başarıda commit'ler ya da rollback eder; bu yöntem yalnız repository'ler üzerinden yazar.
    /// </summary>
    internal async Task<Result<Sale>> WriteAsync(CheckoutPlan plan, CashSession shift, FiscalStamp? fiscal,
        bool enforceCustomerRules, CancellationToken ct, DateTime? occurredAtUtc = null, bool manualEntry = false,
        string? manualFiscalReceiptNo = null)
    {
        // One timestamp is reused for the sale, stock movements and payments, so every record of
        // this sale carries the same moment.
        var at = occurredAtUtc ?? _clock.UtcNow;
        // The sale is inserted as Draft with the planned totals and is updated to Paid only after
        // every payment has been written. The currency is fixed at TRY.
        var sale = new Sale
        {
            Number = _numbers.Next(), Status = SaleStatus.Draft, OpenedAtUtc = at, CreatedAtUtc = at,
            IsManualEntry = manualEntry, FiscalReceiptNo = manualFiscalReceiptNo,
            CashierId = plan.CashierId, WarehouseId = plan.WarehouseId, BranchId = plan.BranchId, RequiresKitchen = false, Currency = "TRY",
            SubTotal = plan.SubTotal, TaxTotal = plan.TaxTotal, DiscountTotal = plan.DiscountTotal,
            GrandTotal = plan.GrandTotal, Note = plan.Note, CashSessionId = shift.Id
        };
        // A fiscal stamp, when given, overwrites FiscalReceiptNo even if manualFiscalReceiptNo was
        // set. ExecuteAsync passes null.
        if (fiscal is not null)
        {
            sale.FiscalTransactionId = fiscal.TransactionId;
            sale.FiscalReceiptNo = fiscal.ReceiptNo;
            sale.FiscalZNo = fiscal.ZNo;
            sale.FiscalEkuNo = fiscal.EkuNo;
            sale.FiscalDeviceSerial = fiscal.DeviceSerial;
            sale.FiscalDocumentUuid = fiscal.DocumentUuid;
        }
        // Items, stock movements and payments below all reference sale.Id, so the sale row is
        // written first.
        await _sales.InsertAsync(sale, ct).ConfigureAwait(false);

        var saleItems = plan.Items;
        var affectedStock = new List<(Guid BranchId, Guid ProductId, Guid WarehouseId)>();
        // The index i aligns plan.Items with plan.Modifiers.
        for (var i = 0; i < saleItems.Count; i++)
        {
            var item = saleItems[i];
            item.SaleId = sale.Id;
            // Seçenekli kalem düzleştirmelerinde kimlik ataması burada yapılır:
            // modifiye tablosu aynı kaydı FK ile referans alıyor.
            if (plan.Modifiers[i].HasModifiers && item.Id == Guid.Empty)
                item.Id = Guid.NewGuid();
            // The item is inserted before its modifier snapshots, which refer to item.Id.
            await _items.InsertAsync(item, ct).ConfigureAwait(false);
            foreach (var snapshot in ModifierResolver.Snapshots(item.Id, plan.Modifiers[i]))
                await _itemModifiers!.InsertAsync(snapshot, ct).ConfigureAwait(false);

            // Combo header lines and untracked products produce no stock movement; the others
            // record an Out movement with a negative quantity.
            if (!item.IsComboHeader && StockPolicy.IsStockTracked(item.ProductId))
            {
                await _movements.InsertAsync(new StockMovement
                {
                    BranchId = sale.BranchId,
                    ProductId = item.ProductId, WarehouseId = sale.WarehouseId,
                    Type = StockMovementType.Out, Quantity = -item.Quantity,
                    RefDocumentType = RefDocumentType.Sale, RefDocumentId = sale.Id, OccurredAtUtc = at
                }, ct).ConfigureAwait(false);
                // A product sold on two lines is added twice and therefore recomputed twice.
                affectedStock.Add((sale.BranchId, item.ProductId, sale.WarehouseId));
            }
        }

        // Stock levels are recomputed in a fixed branch, warehouse and product order, so
        // concurrent sales touching the same products visit them in the same sequence.
        foreach (var (branchId, productId, warehouseId) in affectedStock.OrderBy(x => x.BranchId).ThenBy(x => x.WarehouseId).ThenBy(x => x.ProductId))
            await _stockLevels.RecomputeAsync(branchId, productId, warehouseId, ct).ConfigureAwait(false);

        // Hediye kartları ödemeler yazılmadan önce kilitlenir.
        if (_giftCards is not null)
        {
            // A non-null error from pre-locking aborts the write. The rows already inserted stay
            // in the open transaction, and the caller's rollback removes them.
            var locked = await _giftCards.PreLockAsync(plan.Payments, sale.BranchId, ct).ConfigureAwait(false);
            if (locked is not null) return Result.Failure<Sale>(locked);
        }

        foreach (var p in plan.Payments)
        {
            // For credit payments the customer is reloaded through GetForUpdateAsync. Even when
            // enforceCustomerRules is false, the customer must still exist; only the active,
            // allowed and limit checks are skipped.
            if (p.Method == PaymentMethod.Credit)
            {
                if (p.CustomerId is null) return Result.Failure<Sale>(Error.Validation("Veresiye için müşteri seçilmeli"));
                var customer = await _customers.GetForUpdateAsync(p.CustomerId.Value, ct).ConfigureAwait(false);
                if (customer is null || (enforceCustomerRules && !customer.IsActive))
                    return Result.Failure<Sale>(Error.Validation("Müşteri bulunamadı veya pasif"));
                if (enforceCustomerRules && !customer.OnAccountAllowed)
                    return Result.Failure<Sale>(Error.Validation(
                        "Bu müşteri için veresiye kapalı; yönetici müşteri kartından açabilir."));
                if (enforceCustomerRules && customer.CreditLimit > 0m && customer.Balance + p.Amount > customer.CreditLimit)
                    return Result.Failure<Sale>(Error.Validation(
                        $"Veresiye limiti aşılıyor. Borç: {customer.Balance:N2} / Limit: {customer.CreditLimit:N2}"));
                // The balance grows by the payment amount, and the sale is tied to the customer;
                // with several credit payments, the last one decides.
                customer.Balance += p.Amount;
                await _customers.UpdateAsync(customer, ct).ConfigureAwait(false);
                sale.CustomerId = customer.Id;
            }
            // The payment Id is created before the gift card spend so the spend can reference the
            // payment that will be inserted next.
            var paymentId = Guid.NewGuid();
            Guid? giftCardId = null;
            if (p.Method == PaymentMethod.GiftCard)
            {
                // Bakiye düşümü burada; ödeme kaydına kartın kimliği bağlanır.
                var spent = await _giftCards!.SpendAsync(p, sale.Id, paymentId, shift.Id, sale.BranchId, ct).ConfigureAwait(false);
                if (spent.IsFailure) return Result.Failure<Sale>(spent.Error);
                giftCardId = spent.Value;
            }
            // Credit payments are stored with the OnAccount method; all other methods are stored
            // as sent.
            await _payments.InsertAsync(new Payment
            {
                Id = paymentId,
                GiftCardId = giftCardId,
                SaleId = sale.Id, CashSessionId = shift.Id, Method = p.Method == PaymentMethod.Credit ? PaymentMethod.OnAccount : p.Method, PaymentMethodId = p.PaymentMethodId,
                Amount = p.Amount, Currency = "TRY", TerminalRef = p.TerminalRef, ReceivedAtUtc = at
            }, ct).ConfigureAwait(false);
        }

        // PaidTotal and ChangeGiven are summed from the plan's payments, and the sale is closed as
        // Paid at the same timestamp.
        sale.PaidTotal = plan.Payments.Sum(p => p.Amount);
        sale.ChangeGiven = plan.Payments.Sum(p => p.ChangeGiven);
        sale.Status = SaleStatus.Paid;
        sale.ClosedAtUtc = at;
        await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

        // Sadakat (açıksa): ödenen satış aynı transaction'da işlenir.
        if (_loyalty is not null)
            await _loyalty.OnSalePaidAsync(sale, saleItems, ct).ConfigureAwait(false);
        return Result.Success(sale);
    }

    /// <summary>
    /// Modifier resolution needs both the resolver and the snapshot repository. Without them, any
    /// line with options fails, and otherwise each line gets ResolvedLineModifiers.None so the list
    /// keeps one entry per line.
    /// </summary>
    private async Task<Result<IReadOnlyList<ResolvedLineModifiers>>> ResolveModifiersAsync(
        IReadOnlyList<CartLineDto> lines,
        CancellationToken ct)
    {
        if (_modifiers is not null && _itemModifiers is not null)
            return await _modifiers.ResolveAsync(lines, ct).ConfigureAwait(false);
        if (lines.Any(l => l.ModifierOptionIds is { Count: > 0 }))
            return Result.Failure<IReadOnlyList<ResolvedLineModifiers>>(
                Error.Validation("Ürün seçenekleri bu kurulumda desteklenmiyor."));
        return Result.Success<IReadOnlyList<ResolvedLineModifiers>>(
            lines.Select(_ => ResolvedLineModifiers.None).ToList());
    }

    /// <summary>Talep anahtarı çakışmasında kazananın kaydını oku; uyuşmuyorsa Conflict.</summary>
    private async Task<Result<Guid>> ResolveRaceAsync(string operation, Guid requestId, string payloadHash, CancellationToken ct)
    {
        // Reached when the idempotency record's insert hits a unique violation (SQLSTATE 23505).
        // The failed transaction is rolled back, and a fresh one is opened only to read the
        // winning record, all with CancellationToken.None. Outcomes: matching hash returns the
        // winner's Id, a different hash is a Conflict, and no record at all is Unexpected.
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        await _uow.BeginAsync(ct: CancellationToken.None).ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!.TryGetAsync(operation, requestId, CancellationToken.None).ConfigureAwait(false);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success(replay.ResultId)
                : replay is not null
                    ? Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
        }
        catch
        {
            // If the lookup throws, the read transaction is rolled back and the exception
            // propagates to the caller.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Wraps a message as a Validation failure in PlanAsync's return shape.
    /// </summary>
    internal static Result<(CheckoutPlan, CashSession)> Bad(string message)
        => Result.Failure<(CheckoutPlan, CashSession)>(Error.Validation(message));
}
