/*
 * Records one or more payments against an open sale inside a single read-committed unit of work,
 * and marks the sale Paid once its paid total reaches the grand total within a half-kuruş
 * tolerance. ExecuteAsync hands off to ExecuteCoreAsync, which checks the input, finds the
 * cashier's open shift, locks the sale row and replays or rejects repeated request IDs. It then
 * enforces the branch, fiscal, bill-group, held-item and on-account customer rules.
 * ApplyPaymentsAsync writes the payments and runs the closing side effects, after which the
 * idempotency record is stored and the transaction committed. Successful and replayed outcomes are
 * re-read through BuildAuthoritativeResultAsync in a separate transaction, and ResolveRaceAsync
 * turns a lost idempotency insert race into a replay.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Tables;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Satış ödeme tahsilatı. Çok yöntemli (nakit + kart + veresiye karışık) destekler.
/// Stok düşümü zaten line insert'te oldu — burada tekrar dokunulmaz.
/// Para tamamen tavanına geldiyse Sale status Paid set edilir.
/// </summary>
public sealed class CloseSaleWithPaymentService
{
    /// <summary>Marş verilmemiş (bekleyen) kalemler odemeyi/kapatmayi engeller; once gonder veya iptal edilmeli.</summary>
    public const string HeldItemsBlockCloseMessage = "Bekleyen (marş verilmemiş) kalemler var; önce gönderin veya iptal edin.";

    /// <summary>Açık hesap grubu olan adisyonda genel ödenmez; grup üzerinden tahsil edilmeli.</summary>
    public const string OpenBillGroupsBlockPayMessage = "Hesap grupları kurulu; grup üzerinden tahsil edin veya grupları sıfırlayın.";

    /// <summary>İdempotent işlemler için sabit isim; tekrarında aynı DTO'nun farklı hash'i deterministic Conflict üretir.</summary>
    public const string PayOperation = "sale.pay";

    /// <summary>
    /// Returned in two cases: when a hook-driven call arrives with no payments, and when an empty
    /// payment list is sent while more than the tolerance is still owed.
    /// </summary>
    public const string NoPaymentMessage = "\u00d6deme yok";

    /// <summary>Kuruş yuvarlama toleransı.</summary>
    private static readonly decimal BalanceTolerance = 0.005m;

    /// <summary>
    /// The unit of work holds the transaction that ExecuteCoreAsync opens. ApplyPaymentsAsync and
    /// AppendDevicePaymentsAsync write through it without beginning or committing it themselves.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly IPaymentRepository _payments;
    private readonly ICustomerRepository _customers;
    private readonly ICashSessionRepository _cashSessions;
    /// <summary>
    /// Nullable collaborators are optional, and most related steps are skipped when one is absent.
    /// Gift-card payments are rejected without _giftCards, and any PaymentMethodId fails without
    /// _paymentMethods.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IFiscalCatalogRepository? _fiscalCatalog;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly IPosSession? _session;
    private readonly IClock _clock;
    private readonly ILogger<CloseSaleWithPaymentService> _logger;
    private readonly IPaymentMethodRepository? _paymentMethods;
    private readonly IIdempotencyStore? _idempotency;
    private readonly ITableVisitRepository? _visits;
    private readonly ISaleItemRepository? _items;
    private readonly IBillGroupRepository? _billGroups;
    private readonly Pellenex.Application.Services.Loyalty.LoyaltyLedgerHooks? _loyalty;
    private readonly ICurrencyRateRepository? _currencyRates;
    private readonly Pellenex.Application.Services.GiftCards.GiftCardPaymentHooks? _giftCards;

    /// <summary>
    /// Only the first seven parameters are required. Every later one defaults to null, which turns
    /// off the matching check or side effect.
    /// </summary>
    public CloseSaleWithPaymentService(
        IUnitOfWork uow,
        ISaleRepository sales,
        IPaymentRepository payments,
        ICustomerRepository customers,
        ICashSessionRepository cashSessions,
        IClock clock,
        ILogger<CloseSaleWithPaymentService> logger,
        IPaymentMethodRepository? paymentMethods = null,
        IPosSession? session = null,
        IIdempotencyStore? idempotency = null,
        ITableVisitRepository? visits = null,
        ISaleItemRepository? items = null,
        IBillGroupRepository? billGroups = null,
        Pellenex.Application.Services.Loyalty.LoyaltyLedgerHooks? loyalty = null,
        ITerminalRepository? terminals = null,
        IFiscalCatalogRepository? fiscalCatalog = null,
        IFiscalTransactionRepository? fiscalTransactions = null,
        ICurrencyRateRepository? currencyRates = null,
        Pellenex.Application.Services.GiftCards.GiftCardPaymentHooks? giftCards = null)
    {
        _currencyRates = currencyRates;
        _giftCards = giftCards;
        _terminals = terminals;
        _fiscalCatalog = fiscalCatalog;
        _fiscalTransactions = fiscalTransactions;
        _uow = uow;
        _sales = sales;
        _payments = payments;
        _customers = customers;
        _cashSessions = cashSessions;
        _session = session;
        _clock = clock;
        _logger = logger;
        _paymentMethods = paymentMethods;
        _idempotency = idempotency;
        _visits = visits;
        _items = items;
        _billGroups = billGroups;
        _loyalty = loyalty;
    }

    /// <summary>
    /// Public entry point. It uses the fixed operation name and hashes an anonymous object built
    /// from the sale ID and the caller's payment list as given, before normalization. No settlement
    /// hook is passed.
    /// </summary>
    public Task<Result<ClosePaymentResult>> ExecuteAsync(
        Guid saleId,
        IReadOnlyList<PaymentDto> payments,
        CancellationToken ct = default,
        Guid? requestId = null)
        => ExecuteCoreAsync(saleId, payments, ct, requestId, PayOperation, new { saleId, payments }, hook: null);

    /// <summary>
    /// Shared pipeline. Callers can pass a different operation name and hash payload to get a
    /// separate idempotency key, plus a hook that adds its own validation and post-insert step.
    /// </summary>
    internal async Task<Result<ClosePaymentResult>> ExecuteCoreAsync(
        Guid saleId,
        IReadOnlyList<PaymentDto> payments,
        CancellationToken ct,
        Guid? requestId,
        string operation,
        object hashPayload,
        IPaymentSettlementHook? hook)
    {
        // A null requestId means the call is not idempotent, but an explicitly empty GUID is
        // rejected rather than treated as absent.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<ClosePaymentResult>(
                Error.Validation("\u0130\u015Flem kimli\u011Fi bo\u015F olamaz."));
        }
        // An empty payment list is accepted only on the plain path, as a zero-balance close. A
        // hook-driven call must carry at least one payment.
        if (payments.Count == 0 && hook is not null)
        {
            return Result.Failure<ClosePaymentResult>(Error.Validation(NoPaymentMessage));
        }
        // With a POS session present, a signed-in cashier is required. Without a session, this
        // check is skipped entirely.
        if (_session is not null)
        {
            if (_session.UserId is null)
            {
                return Result.Failure<ClosePaymentResult>(Error.Validation("Aktif kasiyer yok"));
            }
        }

        // Ondalik alanlari 2 basamaga normalize et
        if (!SaleMoney.TryNormalizePayments(payments, out payments))
        {
            return Result.Failure<ClosePaymentResult>(
                Error.Validation("Tutar en fazla iki ondal\u0131k basamak i\u00E7erebilir."));
        }

        // The hash is computed only when both a request ID and a store exist. RecordAsync and
        // ResolveRaceAsync use payloadHash! only under that same condition, so the null case is
        // never reached there.
        string? payloadHash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(hashPayload)
            : null;

        // From here on, every early return either rolls back this transaction or commits it, and
        // the outer catch blocks roll back as well.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The agent-mode gate is evaluated here but enforced only after the sale is loaded,
            // because enforcing it depends on the sale's balance.
            var agentGate = await FiscalHelpers.CheckNoAgentModeAsync(_fiscalCatalog, _session, _cashSessions, _terminals, ct);
            // Any payment carrying a custom PaymentMethodId must use the Voucher method and point
            // to an existing, active definition. Payments without one skip this loop.
            foreach (var p in payments)
            {
                if (p.PaymentMethodId is null)
                    continue;
                if (p.Method != PaymentMethod.Voucher)
                    return await FailPaymentMethodAsync("Özel ödeme tipi Voucher yöntemiyle gönderilmeli", ct);
                var def = _paymentMethods is null
                    ? null
                    : await _paymentMethods.GetByIdAsync(p.PaymentMethodId!.Value, ct);
                if (def is null || !def.IsActive)
                {
                    return await FailPaymentMethodAsync("Ödeme tipi bulunamadı ya da pasif", ct);
                }
            }
            // Odemeyi ACAN kasiyerin HALEN AKTIF vardiyasi (bkz. CurrentShift).
            var openShift = _session is null
                ? await _cashSessions.GetOpenByCashierForUpdateAsync(Guid.Empty, Guid.Empty, ct)
                : await CurrentShift.FindAsync(_cashSessions, _terminals, _session, true, ct);
            // Artik hangi kasada OLURSA OLSUN vardiya YOK. Idempotent replay yine de verilir
            // (sipariste vardiya guard'i yok, replay'de bir onceki basarili cevap donmeli; aksi
            // halde retry'da 409 doner ve kasiyer "odeme basarisiz" sanip TEKRAR deneyip asil
            // tahsilatin UZERINE bir daha yapisabilirdi). Yalniz yeni odemeler kapali; cihaz
            // akisi OpenSession'i once cagirip ACIK vardiya var diye bunu ASLA gormez.
            if (openShift is null)
            {
                // The lookup runs without the sale lock. A matching hash returns the recorded
                // sale's current state, and a different hash returns Conflict.
                if (requestId is Guid rShift && _idempotency is not null)
                {
                    var optShift = await _idempotency.TryGetAsync(operation, rShift, ct);
                    if (optShift is not null)
                    {
                        // Rolled back before replying because BuildAuthoritativeResultAsync begins
                        // its own transaction.
                        await _uow.RollbackAsync(ct);
                        if (optShift.PayloadHash != payloadHash)
                        {
                            return Result.Failure<ClosePaymentResult>(
                                Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                        }
                        return await BuildAuthoritativeResultAsync(optShift.ResultId, ct);
                    }
                }
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(Error.ShiftRequired());
            }

            // Locking the sale row serializes concurrent payments on the same sale. A second
            // caller waits here and then sees the first caller's committed totals and status.
            var sale = await _sales.LockForUpdateAsync(saleId, ct);
            if (sale is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(Error.NotFound($"Sale {saleId}"));
            }

            // Idempotency check after acquiring the sale row lock, so a concurrent
            // identical request sees the recorded result.
            if (requestId is Guid requestIdValue && _idempotency is not null)
            {
                // The replay returns the sale's current totals and payments, not a stored
                // response. The rollback comes first because the result builder opens a fresh
                // transaction.
                var existing = await _idempotency.TryGetAsync(operation, requestIdValue, ct);
                if (existing is not null)
                {
                    if (existing.PayloadHash != payloadHash)
                    {
                        await _uow.RollbackAsync(ct);
                        return Result.Failure<ClosePaymentResult>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                    }
                    await _uow.RollbackAsync(ct);
                    return await BuildAuthoritativeResultAsync(existing.ResultId, ct);
                }
            }

            // Şube sınırı (uzman denetimi): oturumlu akışta sipariş oturumun
            // şubesine ait olmalı. AgentMode (oturumsuz) atlar.
            if (_session is not null)
            {
                // Branch ownership is checked only on the session path. SaleBranchGuard returns an
                // error or null.
                var branchError = SaleBranchGuard.Check(sale, _session.BranchId);
                if (branchError is not null)
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(branchError);
                }
            }

            // Only Open sales accept payments. A retry of an already completed payment that
            // carries no request ID lands here.
            if (sale.Status != SaleStatus.Open)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(
                    Error.Validation("Sale zaten kapalı"));
            }
            // A sale with a fiscal transaction still in progress cannot take payments.
            var fiscalActive = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, sale.Id, ct);
            if (fiscalActive is not null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(fiscalActive);
            }
            // Ajan modunda yalnizca odemesiz, sifir bakiyeli kapatmaya izin verilir.
            if (agentGate is not null
                && !(payments.Count == 0 && sale.GrandTotal - sale.PaidTotal <= BalanceTolerance))
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(agentGate);
            }

            // With GrandTotal 100 and PaidTotal 60, remaining is 40. An empty list then fails,
            // because 40 > 0.005. With 0.004 remaining, an empty list closes the sale without
            // writing a payment row.
            var remaining = sale.GrandTotal - sale.PaidTotal;
            var zeroBalanceClose = payments.Count == 0;
            if (zeroBalanceClose && remaining > BalanceTolerance)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(
                    Error.Validation(NoPaymentMessage));
            }

            // Kurulu hesap grubu varsa genel tahsilat engellenir.
            List<BillGroup>? zeroValueOpenGroups = null;
            // Bill groups are checked only when no hook is present. On a zero-balance close, open
            // groups that still owe more than the tolerance block the close, and the rest are kept
            // to be marked Paid afterwards. With payments, any unpaid group blocks.
            if (hook is null && _billGroups is not null)
            {
                if (zeroBalanceClose)
                {
                    // Sifir bakiyeli kapatmada kalan tutari olan acik grup varsa bloklanir;
                    // kalan tutari olmayan acik gruplar kapanista Paid isaretlenir.
                    var ledger = await Pellenex.Application.Services.Sales.BillGroups.BillGroupLedger.LoadAsync(_billGroups, sale.Id, true, ct);
                    var openGroups = ledger.Groups.Where(g => !g.IsPaid).ToList();
                    if (openGroups.Any(g => ledger.GroupRemaining(g.Id) > BalanceTolerance))
                    {
                        await _uow.RollbackAsync(ct);
                        return Result.Failure<ClosePaymentResult>(Error.Conflict(OpenBillGroupsBlockPayMessage));
                    }
                    zeroValueOpenGroups = openGroups;
                }
                else
                {
                    var openGroupsAll = await _billGroups.ListGroupsBySaleAsync(sale.Id, false, ct);
                    if (openGroupsAll.Any(g => !g.IsPaid))
                    {
                        await _uow.RollbackAsync(ct);
                        return Result.Failure<ClosePaymentResult>(Error.Conflict(OpenBillGroupsBlockPayMessage));
                    }
                }
            }

            foreach (var p in payments)
            {
                // Enum.IsDefined rejects numeric method values that are not PaymentMethod members.
                // Validation stops at the first invalid payment.
                if (!Enum.IsDefined(p.Method))
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(Error.Validation("Ödeme yöntemi geçersiz"));
                }
                // Each amount must be strictly positive and change given cannot be negative. A
                // zero-amount line is therefore rejected even if the total would still be valid.
                if (p.Amount <= 0 || p.ChangeGiven < 0)
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(
                        Error.Validation("Ödeme tutarı sıfırdan büyük, para üstü sıfır veya üzerinde olmalı"));
                }
                // Gift-card payments need the gift-card hooks, plus a shape check by
                // ValidateShape, before any locking or spending happens.
                if (p.Method == PaymentMethod.GiftCard)
                {
                    var giftError = _giftCards is null
                        ? Error.Validation("Hediye kartı bu kurulumda desteklenmiyor.")
                        : Pellenex.Application.Services.GiftCards.GiftCardPaymentHooks.ValidateShape(p);
                    if (giftError is not null)
                    {
                        await _uow.RollbackAsync(ct);
                        return Result.Failure<ClosePaymentResult>(giftError);
                    }
                }
            }
            // Foreign-currency details on the payments are validated against the rate repository,
            // which may be null.
            var foreignError = await ForeignCash.ValidateAsync(payments, _currencyRates, ct);
            if (foreignError is not null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(foreignError);
            }

            // With 50.00 remaining, payments of 30 and 25 total 55, which is above 50.005, so the
            // request is rejected. Payments totalling exactly 50.00 are accepted.
            var paymentsTotal = payments.Sum(p => p.Amount);
            if (!zeroBalanceClose && paymentsTotal > remaining + BalanceTolerance)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(
                    Error.Validation($"Ödeme kalan tutarı aşıyor (kalan {remaining:0.00})"));
            }

            // Adisyon bu odemeyle kapanacaksa bekleyen (mars verilmemis) kalem olmamali.
            if (remaining - paymentsTotal <= BalanceTolerance
                && _items is not null)
            {
                var allItems = await _items.ListBySaleAsync(sale.Id, ct);
                if (allItems.Any(SaleItemPrepStates.IsHeld))
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(Error.Conflict(HeldItemsBlockCloseMessage));
                }
            }

            // Sadece Veresiye tahsilatları için o müşteri postalanır (kısmi olabilir)
            var customerIds = payments
                .Where(p => p.Method == PaymentMethod.OnAccount && p.CustomerId is not null)
                .Select(p => p.CustomerId!.Value)
                .Distinct()
                .ToList();

            // Every on-account payment in one request must target the same customer.
            if (customerIds.Count > 1)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(
                    Error.Validation("Veresiye ödemeleri aynı müşteriye ait olmalı"));
            }

            // A sale already bound to a customer accepts on-account payments only for that same
            // customer.
            if (sale.CustomerId is not null && customerIds.Count == 1 && sale.CustomerId.Value != customerIds[0])
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(
                    Error.Conflict("Adisyon farklı bir müşteriye bağlı."));
            }

            if (hook is not null)
            {
                // The hook can veto the payment set after the built-in checks and before anything
                // is written.
                var hookError = await hook.ValidateAsync(sale, payments, ct);
                if (hookError is not null)
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(hookError);
                }
            }

            // Sale/payment yazmadan once gift-card kilitleri alinir.
            if (_giftCards is not null)
            {
                // Gift-card locks are taken before any sale or payment row is written, so spending
                // later runs against cards that are already locked.
                var lockError = await _giftCards.PreLockAsync(payments, sale.BranchId, ct);
                if (lockError is not null)
                {
                    await _uow.RollbackAsync(ct);
                    return Result.Failure<ClosePaymentResult>(lockError);
                }
            }

            // Customer rules are enforced on this path. A failure leaves partial writes, such as
            // customer balance updates, inside the transaction, and the rollback below discards
            // them.
            var applied = await ApplyPaymentsAsync(sale, openShift, payments, hook, zeroValueOpenGroups, true, ct);
            if (applied.IsFailure)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<ClosePaymentResult>(applied.Error!);
            }
            var insertedPaymentIds = applied.Value!;

            // The log marks a zero-balance close, since no payment row exists to show why the sale
            // closed.
            if (zeroBalanceClose)
            {
                _logger.LogInformation(
                    "Sıfır bakiyeli adisyon ödeme satırı yazılmadan kapatıldı: {SaleId}", sale.Id);
            }

            if (requestId is Guid reqId && _idempotency is not null)
            {
                // The idempotency record shares the transaction with the payments, so both commit
                // together. A concurrent duplicate fails on the record's unique constraint and is
                // handled by the first catch block.
                await _idempotency.RecordAsync(operation, reqId, payloadHash!, sale.Id, ct);
            }

            await _uow.CommitAsync(ct);

            // The inserted IDs are a fallback, used only if the fresh read finds no payments for
            // the sale.
            return await BuildAuthoritativeResultAsync(sale.Id, ct, insertedPaymentIds);
        }
        catch (DbException ex) when (
            ex.SqlState == "23505"
            && requestId.HasValue
            && _idempotency is not null
            && IdempotencyConstraint.IsViolation(ex))
        {
            // Duplicate pay request that lost the idempotency race.
            return await ResolveRaceAsync(operation, requestId.Value, payloadHash!, ct);
        }
        catch (Exception ex)
        {
            // The rollback uses CancellationToken.None so that a cancelled request still releases
            // its transaction and locks.
            _logger.LogError(ex, "Satış tahsilatı kaydedilirken hata: {SaleId}", saleId);
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<ClosePaymentResult>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Writes payments and updates the sale inside the caller's open transaction, and returns the
    /// new payment IDs in input order. With enforceCustomerRules false, the active,
    /// on-account-allowed and credit-limit checks are skipped, but the customer must still exist.
    /// The optional stamp copies fiscal receipt data onto the sale.
    /// </summary>
    internal async Task<Result<IReadOnlyList<Guid>>> ApplyPaymentsAsync(
        Sale sale,
        CashSession shift,
        IReadOnlyList<PaymentDto> payments,
        IPaymentSettlementHook? hook,
        IReadOnlyList<BillGroup>? zeroValueOpenGroups,
        bool enforceCustomerRules,
        CancellationToken ct,
        FiscalStamp? stamp = null)
    {
        var insertedPayments = new List<Payment>(payments.Count);
        var insertedPaymentIds = new List<Guid>(payments.Count);

        foreach (var p in payments)
        {
            if (p.Method == PaymentMethod.OnAccount)
            {
                if (p.CustomerId is null)
                {
                    return Result.Failure<IReadOnlyList<Guid>>(
                        Error.Validation("Veresiye için müşteri seçilmeli"));
                }
                // The customer row is locked because its balance is read, checked against the
                // limit and written back in the same step.
                var customer = await _customers.GetForUpdateAsync(p.CustomerId.Value, ct);
                if (customer is null || (enforceCustomerRules && !customer.IsActive))
                {
                    return Result.Failure<IReadOnlyList<Guid>>(
                        Error.Validation("Müşteri bulunamadı veya pasif"));
                }

                if (enforceCustomerRules && !customer.OnAccountAllowed)
                {
                    return Result.Failure<IReadOnlyList<Guid>>(
                        Error.Validation("Bu m\u00fc\u015Fteri i\u00E7in veresiye kapal\u0131; y\u00F6netici m\u00fc\u015Fteri kart\u0131ndan a\u00E7abilir."));
                }

                // A zero credit limit disables the limit check. With limit 1000 and balance 900, a
                // payment of 150 makes 1050, which exceeds the limit and is rejected, while 100
                // makes 1000 and passes.
                if (enforceCustomerRules && customer.CreditLimit > 0
                    && (customer.Balance + p.Amount) > customer.CreditLimit)
                {
                    return Result.Failure<IReadOnlyList<Guid>>(
                        Error.Validation($"Veresiye limiti aşılıyor. Borç: {customer.Balance:N2} / Limit: {customer.CreditLimit:N2}"));
                }

                customer.Balance += p.Amount;
                await _customers.UpdateAsync(customer, ct);

                // Paying on account binds the sale to the customer, so later on-account payments
                // must use that customer.
                sale.CustomerId = customer.Id;
            }

            // The payment ID is generated before SpendAsync so the gift-card spend and the payment
            // row share the same identifier.
            var paymentId = Guid.NewGuid();
            Guid? giftCardId = null;
            if (p.Method == PaymentMethod.GiftCard)
            {
                if (_giftCards is null)
                    return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("Hediye kartı bu kurulumda desteklenmiyor."));
                var spent = await _giftCards.SpendAsync(p, sale.Id, paymentId, shift.Id, sale.BranchId, ct);
                if (spent.IsFailure)
                    return Result.Failure<IReadOnlyList<Guid>>(spent.Error!);
                giftCardId = spent.Value;
            }
            // Currency is set to TRY by default, and ForeignCash.Apply then copies the
            // foreign-currency details from the DTO onto the row before it is inserted.
            var inserted = new Payment
            {
                Id = paymentId,
                GiftCardId = giftCardId,
                SaleId = sale.Id,
                CashSessionId = shift.Id,
                Method = p.Method,
                PaymentMethodId = p.PaymentMethodId,
                Amount = p.Amount,
                Currency = "TRY",
                TerminalRef = p.TerminalRef,
                ReceivedAtUtc = _clock.UtcNow
            };
            ForeignCash.Apply(inserted, p);
            await _payments.InsertAsync(inserted, ct);

            insertedPayments.Add(inserted);
            insertedPaymentIds.Add(inserted.Id);
        }

        // The hook runs once, after every payment row is inserted, and receives the full inserted
        // list.
        if (hook is not null)
        {
            await hook.ApplyAsync(sale, insertedPayments, ct);
        }

        // Sale totals grow by the sums of Amount and ChangeGiven. For example, GrandTotal 100 and
        // PaidTotal 60 plus a 40 payment gives 100, which is at least 99.995, so the sale becomes
        // Paid. An empty list leaves the totals unchanged.
        sale.PaidTotal += payments.Sum(p => p.Amount);
        sale.ChangeGiven += payments.Sum(p => p.ChangeGiven);

        if (sale.PaidTotal >= sale.GrandTotal - BalanceTolerance)
        {
            sale.Status = SaleStatus.Paid;
            sale.ClosedAtUtc = _clock.UtcNow;
        }

        if (stamp is not null)
        {
            sale.FiscalTransactionId = stamp.TransactionId;
            sale.FiscalReceiptNo = stamp.ReceiptNo;
            sale.FiscalZNo = stamp.ZNo;
            sale.FiscalEkuNo = stamp.EkuNo;
            sale.FiscalDeviceSerial = stamp.DeviceSerial;
            sale.FiscalDocumentUuid = stamp.DocumentUuid;
        }

        // The sale is saved before the group, loyalty and table-visit steps, which act only once
        // it is Paid.
        await _sales.UpdateAsync(sale, ct);

        // Sifir bakiyeli kapanista kalan tutari olmayan acik gruplar da Paid isaretlenir.
        if (sale.Status == SaleStatus.Paid && zeroValueOpenGroups is not null && zeroValueOpenGroups.Count > 0)
        {
            foreach (var g in zeroValueOpenGroups)
            {
                g.Status = "Paid";
                g.PaidAtUtc = _clock.UtcNow;
                g.UpdatedBy = _session?.UserId;
                await _billGroups!.UpdateGroupAsync(g, ct);
            }
        }

        // Sadakat: adisyon kapandi; sadakat defterine islenir.
        if (sale.Status == SaleStatus.Paid && _loyalty is not null)
        {
            // The loyalty hook receives the sale's items when the item repository exists, and null
            // otherwise.
            await _loyalty.OnSalePaidAsync(
                sale, _items is null ? null : await _items.ListBySaleAsync(sale.Id, ct), ct);
        }

        if (sale.Status == SaleStatus.Paid)
        {
            // The table visit tied to the sale is closed along with it, stamped with the session
            // user if one exists.
            await TableVisitLifecycle.CloseForSaleAsync(_visits, sale.Id, _session?.UserId, _clock.UtcNow, ct);
        }

        return Result.Success<IReadOnlyList<Guid>>(insertedPaymentIds);
    }

    /// <summary>
    /// Inserts payment rows with no customer, gift-card or hook handling. With updateSale false,
    /// only the rows are written. With true, the paid and change totals are added and saved, but
    /// Status and ClosedAtUtc are not touched.
    /// </summary>
    internal async Task AppendDevicePaymentsAsync(
        Sale sale,
        CashSession shift,
        IReadOnlyList<PaymentDto> payments,
        bool updateSale,
        CancellationToken ct)
    {
        foreach (var p in payments)
        {
            var inserted = new Payment
            {
                SaleId = sale.Id,
                CashSessionId = shift.Id,
                Method = p.Method,
                PaymentMethodId = p.PaymentMethodId,
                Amount = p.Amount,
                Currency = "TRY",
                TerminalRef = p.TerminalRef,
                ReceivedAtUtc = _clock.UtcNow
            };
            ForeignCash.Apply(inserted, p);
            await _payments.InsertAsync(inserted, ct);
        }

        if (!updateSale)
        {
            return;
        }

        sale.PaidTotal += payments.Sum(p => p.Amount);
        sale.ChangeGiven += payments.Sum(p => p.ChangeGiven);
        await _sales.UpdateAsync(sale, ct);
    }

    /// <summary>
    /// Called after the idempotency insert loses a race. It discards the failed transaction and
    /// opens a new one to read the winner's committed record. It returns Conflict if the hashes
    /// differ, and Unexpected if no record can be found.
    /// </summary>
    private async Task<Result<ClosePaymentResult>> ResolveRaceAsync(
        string operation,
        Guid requestId,
        string requestHash,
        CancellationToken ct)
    {
        await _uow.RollbackAsync(CancellationToken.None);
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None);

        try
        {
            var existing = await _idempotency!.TryGetAsync(operation, requestId, CancellationToken.None);
            await _uow.RollbackAsync(CancellationToken.None);
            if (existing is null)
            {
                return Result.Failure<ClosePaymentResult>(
                    Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }

            if (existing.PayloadHash != requestHash)
            {
                return Result.Failure<ClosePaymentResult>(
                    Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            }

            return await BuildAuthoritativeResultAsync(existing.ResultId, ct);
        }
        catch
        {
            // The fresh transaction is rolled back before the exception is rethrown.
            await _uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Reads the sale and its payments in a separate read-only transaction that is rolled back
    /// after reading. Remaining is clamped at zero, so GrandTotal 100 and PaidTotal 100.004 report
    /// 0. Read failures are logged and returned as Unexpected.
    /// </summary>
    private async Task<Result<ClosePaymentResult>> BuildAuthoritativeResultAsync(
        Guid saleId,
        CancellationToken ct,
        IReadOnlyList<Guid>? fallbackPaymentIds = null)
    {
        try
        {
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            var sale = await _sales.GetByIdAsync(saleId, ct);
            if (sale is null)
            {
                return Result.Failure<ClosePaymentResult>(Error.NotFound($"Sale {saleId}"));
            }

            var paymentIds = (await _payments.ListBySaleAsync(saleId, ct))
                .Select(p => p.Id)
                .ToList();
            if (paymentIds.Count == 0 && fallbackPaymentIds is not null)
            {
                paymentIds = fallbackPaymentIds.ToList();
            }

            var result = new ClosePaymentResult(
                sale.Id,
                sale.Status.ToString(),
                sale.GrandTotal,
                sale.PaidTotal,
                Math.Max(0, sale.GrandTotal - sale.PaidTotal),
                sale.ChangeGiven,
                sale.RowVersion,
                paymentIds);
            await _uow.RollbackAsync(ct);
            return Result.Success(result);
        }
        catch (Exception ex)
        {
            await _uow.RollbackAsync(CancellationToken.None);
            _logger.LogError(ex, "Tahsilat sonucu okunamadı: {SaleId}", saleId);
            return Result.Failure<ClosePaymentResult>(
                Error.Unexpected("Tahsilat kaydedildi ancak güncel sonuç okunamadı."));
        }
    }

    /// <summary>
    /// Rolls back the open transaction and returns a validation error. It is used by the custom
    /// payment-method checks.
    /// </summary>
    private async Task<Result<ClosePaymentResult>> FailPaymentMethodAsync(
        string message,
        CancellationToken ct)
    {
        await _uow.RollbackAsync(ct);
        return Result.Failure<ClosePaymentResult>(Error.Validation(message));
    }
}
