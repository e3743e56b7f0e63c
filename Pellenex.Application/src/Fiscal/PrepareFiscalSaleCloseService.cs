/*
 * Prepares the fiscal device (ÖKC) transaction that closes a whole open bill in one receipt, and
 * re-prepares a stalled one on retry. ExecuteAsync first runs an optional service charge/cover
 * update in its own write, then opens a second write that either builds a new pending transaction
 * or routes the retry. A new preparation locks the sale, checks it, validates payments, builds the
 * basket and stores a snapshot. A close retry later compares the live sale with that snapshot. The
 * internal static helpers take their repositories as parameters so other fiscal services can call
 * them without an instance.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using TransactionStatus = Pellenex.Domain.Fiscal.FiscalTransactionStatus;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Adisyonu (paket/masa/rezervasyon) ÖKC'ye göndererek tahsil edip kapatmak için
/// ÖKC işlemini hazırlar; yarım kalmış bir işlem için yeniden deneme yolunu da taşır.
/// </summary>
public sealed class PrepareFiscalSaleCloseService
{
    // Kısmi tahsilatlı hesap ÖKC'de tek fişle kapatılamaz; mesaj yöneticinin kalanı kapatma yolunu anlatır.
    public const string PartialPaymentMessage =
        "ÖKC açıkken hesap tek fişte kapanır; ödemeyi satırlara bölebilirsiniz. Adisyonda önceden alınmış kısmi tahsilat var: kalan tutarı yönetici \"kalanı fişsiz kapat\" ile kapatabilir.";

    /// <summary>
    /// The repositories and services up to _logger are required. _bakkal resolves the channel,
    /// builds lines and payments, stamps the channel and performs the generic retry.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly PrepareFiscalCheckoutService _bakkal;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly ICustomerRepository _customers;
    private readonly IPosSession _session;
    private readonly ILogger<PrepareFiscalSaleCloseService> _logger;
    /// <summary>
    /// Each optional dependency may be null, and each feature degrades on its own. Without
    /// _serviceCharges the pre-step is skipped, and without _tables names fall back to numbers. A
    /// payment carrying PaymentMethodId fails validation when _paymentMethods is null.
    /// </summary>
    private readonly IBillGroupRepository? _billGroups;
    private readonly IPaymentMethodRepository? _paymentMethods;
    private readonly ServiceChargeSync? _serviceCharges;
    private readonly ITableRepository? _tables;
    private readonly ICurrencyRateRepository? _currencyRates;

    // Adisyonun basılı adı: sayısal masa adı/kodu → "Masa N", diğer masa adı olduğu gibi,
    // paket → "Paket N", aksi halde "Adisyon <no>". _tables null ise hep numara dalına düşer.
    private Task<string> OrderNameAsync(Sale sale, CancellationToken ct) => OrderNameAsync(_tables, sale, ct);

    /// <summary>
    /// Only a table that exists and has a non-blank Name, or Code when Name is blank, yields a
    /// table name. A raw value made only of digits, spaces, '-' or '/' gets the "Masa" prefix: Name
    /// " 12 " gives "Masa 12". Any other value is used as is, so "Bahçe" stays "Bahçe" and Code
    /// "A-3" stays "A-3".
    /// </summary>
    internal static async Task<string> OrderNameAsync(ITableRepository? tables, Sale sale, CancellationToken ct)
    {
        if (sale.TableId is { } tableId && tables is not null)
        {
            var table = await tables.GetByIdAsync(tableId, ct).ConfigureAwait(false);
            if (table is not null)
            {
                var raw = (string.IsNullOrWhiteSpace(table.Name) ? table.Code : table.Name).Trim();
                if (raw.Length > 0)
                    return raw.All(c => char.IsDigit(c) || c is ' ' or '-' or '/') ? $"Masa {raw}" : raw;
            }
        }

        // Reached when there is no table, no repository, no row, or the trimmed name is empty.
        // OrderNo 7 gives "Paket 7". Without an OrderNo the result is "Adisyon" plus the sale
        // Number.
        return sale.OrderNo is { } orderNo ? $"Paket {orderNo}" : $"Adisyon {sale.Number}";
    }

    public PrepareFiscalSaleCloseService(
        IUnitOfWork uow,
        PrepareFiscalCheckoutService bakkal,
        ISaleRepository sales,
        ISaleItemRepository items,
        IFiscalTransactionRepository transactions,
        ICustomerRepository customers,
        IPosSession session,
        ILogger<PrepareFiscalSaleCloseService> logger,
        IBillGroupRepository? billGroups = null,
        IPaymentMethodRepository? paymentMethods = null,
        ServiceChargeSync? serviceCharges = null,
        ITableRepository? tables = null,
        ICurrencyRateRepository? currencyRates = null) // sondakiler: opsiyonel — eski çağrı yerleri ve testler etkilenmesin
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

    /// <summary>
    /// Both stages need an active cashier, because the transaction's CashierId is read with a
    /// non-null assertion later.
    /// </summary>
    public async Task<Result<FiscalPrepareResult>> ExecuteAsync(
        FiscalSaleCloseRequest request, CancellationToken ct = default)
    {
        if (_session.UserId is null)
            return Result.Failure<FiscalPrepareResult>(Error.Validation("Aktif kasiyer yok"));

        // Servis ücreti/kuver ÖKC hazırlığından önce ayrı bir yazımda güncellenir; yeniden denemede atlanır.
        if (request.RetryTransactionId is null && _serviceCharges is not null)
        {
            // This write persists only when EnsureAsync actually changed SubTotal, TaxTotal or
            // GrandTotal. A missing or non-open sale returns success(false) here, and the second
            // stage reports the real error. The pre-step must commit first, because the basket
            // total and snapshot read the updated GrandTotal.
            var beforeLocked = await FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC öncesi servis ücreti/kuver", async () =>
            {
                var sale = await _sales.LockForUpdateAsync(request.SaleId, ct).ConfigureAwait(false);
                if (sale is null || sale.Status != SaleStatus.Open)
                    return Result.Success(false);
                var before = (sale.SubTotal, sale.TaxTotal, sale.GrandTotal);
                var chargeError = await _serviceCharges!.EnsureAsync(sale, ct).ConfigureAwait(false);
                if (chargeError is not null)
                    return Result.Failure<bool>(chargeError);
                if (sale.SubTotal == before.SubTotal && sale.TaxTotal == before.TaxTotal && sale.GrandTotal == before.GrandTotal)
                    return Result.Success(false);
                sale.UpdatedBy = _session.UserId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                return Result.Success(true);
            }, ct).ConfigureAwait(false);
            if (beforeLocked.IsFailure)
                return Result.Failure<FiscalPrepareResult>(beforeLocked.Error);
        }

        // A retry id routes to RetryAsync, which dispatches on the stored transaction kind.
        // Without one, a fresh preparation runs.
        return await FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC adisyon kapatma hazırlama", async () =>
        {
            try
            {
                return request.RetryTransactionId is { } retryId
                    ? await RetryAsync(request.SaleId, retryId, ct).ConfigureAwait(false)
                    : await PrepareAsync(request, ct).ConfigureAwait(false);
            }
            catch (DbException ex) when (ex.SqlState == "23505")
            {
                // SQLSTATE 23505 is a unique-constraint violation. The insert lost a race with
                // another preparation for the same sale, so the caller gets a conflict rather than
                // a database error.
                return Result.Failure<FiscalPrepareResult>(Error.Conflict(
                    "Bu adisyon için yazar kasa (ÖKC) ödemesi sürüyor; önce ÖKC işlemini tamamlayın veya vazgeçin."));
            }
        }, ct).ConfigureAwait(false);
    }

    private async Task<Result<FiscalPrepareResult>> PrepareAsync(
        FiscalSaleCloseRequest request, CancellationToken ct)
    {
        // The channel is resolved before the sale is locked, so a missing or invalid terminal
        // fails without holding the row lock.
        var channel = await _bakkal.ResolveChannelAsync(true, ct).ConfigureAwait(false);
        if (channel.IsFailure) return Result.Failure<FiscalPrepareResult>(channel.Error);
        var target = channel.Value;
        var terminal = target.Terminal;
        var sections = target.Sections;

        // The sale row stays locked for the rest of this write. Later reads of totals, status and
        // RowVersion therefore match what the snapshot stores.
        var sale = await _sales.LockForUpdateAsync(request.SaleId, ct).ConfigureAwait(false);
        if (sale is null) return Result.Failure<FiscalPrepareResult>(Error.NotFound("Adisyon"));
        if (SaleBranchGuard.Check(sale, _session.BranchId) is { } forBranchError)
            return Result.Failure<FiscalPrepareResult>(forBranchError);
        if (sale.Status != SaleStatus.Open) return Conflict("Adisyon açık değil; ÖKC ödemesi başlatılamaz.");
        // An active fiscal transaction for the sale blocks a second one. The unique-violation
        // catch in ExecuteAsync covers races that pass this check.
        if (await FiscalSaleGuard.EnsureNoActiveAsync(_transactions, sale.Id, ct).ConfigureAwait(false) is { } activeError)
            return Result.Failure<FiscalPrepareResult>(activeError);

        // Terminalde hesabı kapatan ödeme adisyonun tamamını kapatmalı; önceden kısmi tahsilat varsa başlatılmaz.
        if (sale.PaidTotal > 0.005m)
            return Conflict(PartialPaymentMessage);

        // Sıfır tutarlı adisyon ÖKC'den tahsil edilmez; normal sıfır bakiye kapatma kullanılır.
        if (sale.GrandTotal <= 0.005m)
            return Conflict("Adisyon tutarı sıfır; ÖKC.den tahsil edilecek bir şey yok (normal sıfır bakiye kapatma kullanılır).");

        // All items are loaded once. The full count goes into the snapshot and the log, while only
        // the filtered subset becomes receipt lines.
        var items = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // Bekleyen (marş verilmemiş) kalem varken adisyonda fiş/kapatış başlatılamaz.
        if (items.Any(SaleItemPrepStates.IsHeld))
            return Conflict("Bekleyen (marş verilmemiş) kalemler var; önce gönderin veya iptal edin.");

        if (await ValidatePaymentsAsync(sale, request.Payments, ct).ConfigureAwait(false) is { } validationError)
            return Result.Failure<FiscalPrepareResult>(validationError);

        // The result of this call is stored in the snapshot, so a later retry keeps the same
        // payment-to-bill-group mapping.
        var paymentBinding = await FiscalBillGroupBinding.ValidateAsync(
            _billGroups, sale, request.Payments, request.PaymentBillGroupIds, ct).ConfigureAwait(false);
        if (paymentBinding.IsFailure) return Result.Failure<FiscalPrepareResult>(paymentBinding.Error);

        // Complimentary items and lines that round to zero kuruş are left off the receipt. A bill
        // whose items are all free therefore stops at the next check, even if GrandTotal is
        // positive.
        var lines = items
            .Where(i => !i.IsComplimentary && FiscalUnits.ToKurus(i.LineTotal) > 0)
            .ToList();
        if (lines.Count == 0)
            return Conflict("Adisyonda ÖKC'ye gönderilecek ücretli kalem yok.");

        var lineInputs = await _bakkal.BuildLinesAsync(lines, sections, terminal, ct, target.IsTsm).ConfigureAwait(false);
        if (lineInputs.IsFailure) return Result.Failure<FiscalPrepareResult>(lineInputs.Error);

        // Both ids are generated here so the basket can carry them before the transaction row
        // exists.
        var transactionId = Guid.NewGuid();
        var basketId = Guid.NewGuid();
        // Müşteri VKN'si fiş başlığındaki alıcı bilgisi olarak gider.
        var taxNo = await ResolveTaxNoAsync(request.Payments, ct).ConfigureAwait(false);
        var basketPayments = await _bakkal.BuildPaymentsAsync(request.Payments, ct).ConfigureAwait(false);
        // The basket total comes from sale.GrandTotal, which already includes any service charge
        // applied in the pre-step.
        var basket = FiscalBasketBuilder.Build(
            transactionId, basketId, lineInputs.Value, 0m, sale.GrandTotal, basketPayments, taxNo, sale.Note, target.IsTsm);
        if (basket.IsFailure) return Result.Failure<FiscalPrepareResult>(basket.Error);

        // Only TSM channels print an order name, so the table lookup is skipped for other
        // channels.
        var orderName = target.IsTsm ? await OrderNameAsync(sale, ct).ConfigureAwait(false) : null;
        // The transaction starts as Pending on attempt 1. Request holds the version-1 snapshot
        // that RetryCloseAsync later deserializes, and Basket is the exact payload to resend.
        var transaction = new FiscalTransaction
        {
            Id = transactionId,
            TerminalId = terminal,
            BranchId = sale.BranchId,
            CashierId = _session.UserId!.Value,
            Kind = "SaleClose",
            Status = TransactionStatus.Pending,
            BasketId = basketId,
            DeviceSerialNo = target.DeviceSerialNo,
            TotalKurus = basket.Value.TotalKurus,
            TargetSaleId = sale.Id,
            Request = FiscalJson.Serialize(new FiscalCloseSnapshot(1, sale.Id, basket.Value.TotalKurus, sale.RowVersion, items.Count, request.Payments, paymentBinding.Value)),
            Basket = FiscalJson.Serialize(basket.Value),
            Attempts = 1,
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId
        };
        // Channel fields are stamped before the insert so they persist in the same row. The
        // delegate ignores its argument and returns the precomputed orderName, which is null for
        // non-TSM channels.
        await _bakkal.StampChannelAsync(transaction, target, _ => orderName, ct).ConfigureAwait(false);
        await _transactions.InsertAsync(transaction, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "ÖKC adisyon kapatma hazırlandı: {TransactionId} → Sale {SaleId}, Toplam={Total} kuruş, Satır={Lines}/{All}, Kanal={Channel}",
            transactionId, sale.Id, basket.Value.TotalKurus, basket.Value.Lines.Count, items.Count,
            transaction.Channel ?? "Agent");
        return Result.Success(PrepareFiscalCheckoutService.ToPrepareResult(transaction, basket.Value));
    }

    // Kısmi ödeme işlemi kendi servisinde, tam kapatma işlemi burada yeniden denenir.
    private async Task<Result<FiscalPrepareResult>> RetryAsync(Guid saleId, Guid transactionId, CancellationToken ct)
    {
        var attempt = await _transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
        // A missing transaction or any kind other than "SalePartial" goes down the close path.
        // There, bakkal.RetryAsync checks the id against the "SaleClose" kind.
        if (attempt?.Kind == "SalePartial")
            return await PrepareFiscalSalePartialService.RetryPartialAsync(_bakkal, _transactions, _sales, _billGroups, saleId, transactionId, ct).ConfigureAwait(false);

        return await RetryCloseAsync(_bakkal, _transactions, _sales, saleId, transactionId, ct).ConfigureAwait(false);
    }

    // Yeniden deneme, adisyon hazırlıktan sonra değişmediyse (toplam, durum, kısmi tahsilat) geçerlidir.
    internal static async Task<Result<FiscalPrepareResult>> RetryCloseAsync(
        PrepareFiscalCheckoutService bakkal, IFiscalTransactionRepository transactions,
        ISaleRepository sales, Guid saleId, Guid transactionId, CancellationToken ct)
    {
        // The generic retry runs first, and its result is what gets returned on success. The
        // checks below only veto it when the sale no longer matches.
        var retried = await bakkal.RetryAsync(transactionId, "SaleClose", ct).ConfigureAwait(false);
        if (retried.IsFailure) return retried;

        var attempt = await transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
        if (attempt is null || attempt.TargetSaleId != saleId) return Conflict("ÖKC işlemi bu adisyona ait değil.");

        var snapshot = FiscalJson.Deserialize<FiscalCloseSnapshot>(attempt.Request);
        var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
        // Totals are compared in kuruş. A 100.00 bill snapshotted as 10000 matches a sale still at
        // 100.00, but fails once an item changes the total. A payment taken after preparation,
        // status leaving Open, or an unreadable snapshot also forces a fresh preparation.
        if (sale is null || snapshot is null || sale.Status != SaleStatus.Open
            || FiscalUnits.ToKurus(sale.GrandTotal) != snapshot.GrandTotalKurus
            || sale.PaidTotal > 0.005m)
            return Conflict("Adisyon ÖKC ödemesi hazırlandıktan sonra değişti; ÖKC işlemini iptal edip yeniden hazırlayın.");

        return retried;
    }

    private Task<Error?> ValidatePaymentsAsync(Sale sale, IReadOnlyList<PaymentDto> payments, CancellationToken ct) =>
        ValidatePaymentsAsync(sale, payments, _customers, _paymentMethods, _currencyRates, ct);

    internal static async Task<Error?> ValidatePaymentsAsync(
        Sale sale, IReadOnlyList<PaymentDto> payments, ICustomerRepository customers,
        IPaymentMethodRepository? paymentMethods, ICurrencyRateRepository? currencyRates, CancellationToken ct)
    {
        if (payments.Count == 0)
            return Error.Validation("Ödeme yok");

        // The checks run per payment and stop at the first failure. A custom payment type must use
        // the Voucher method and point to an active definition.
        foreach (var payment in payments)
        {
            if (!Enum.IsDefined(payment.Method))
                return Error.Validation("Ödeme yöntemi geçersiz");
            if (payment.Amount <= 0m || payment.ChangeGiven < 0m)
                return Error.Validation("Ödeme tutarı sıfırdan büyük, para üstü sıfır veya üzerinde olmalı");
            if (payment.PaymentMethodId is { } paymentMethodId)
            {
                if (payment.Method != PaymentMethod.Voucher)
                    return Error.Validation("Özel ödeme tipi Voucher yöntemiyle gönderilmeli");
                var definition = paymentMethods is null
                    ? null
                    : await paymentMethods.GetByIdAsync(paymentMethodId, ct).ConfigureAwait(false);
                if (definition is null || !definition.IsActive)
                    return Error.Validation("Ödeme tipi bulunamadı ya da pasif");
            }
        }

        // Foreign-cash checks run only after every payment passes the basic checks.
        var foreignError = await ForeignCash.ValidateAsync(payments, currencyRates, ct).ConfigureAwait(false);
        if (foreignError is not null)
            return foreignError;

        var onAccount = payments.Where(p => p.Method == PaymentMethod.OnAccount).ToList();
        if (onAccount.Count == 0)
            return null;

        // Distinct includes null, so OnAccount payments for customer A and for no customer give
        // two ids and fail as different customers. Two payments that both lack a customer give one
        // null id and fail with the missing-customer message.
        var customerIds = onAccount.Select(p => p.CustomerId).Distinct().ToList();
        if (customerIds.Count > 1)
            return Error.Validation("Veresiye ödemeleri aynı müşteriye ait olmalı");
        if (customerIds[0] is not { } customerId)
            return Error.Validation("Veresiye için müşteri seçilmeli");
        // A bill already linked to a customer can only go on that customer's account. A bill with
        // no customer accepts any eligible one.
        if (sale.CustomerId is { } saleCustomerId && saleCustomerId != customerId)
            return Error.Conflict("Adisyon farklı bir müşteriye bağlı.");

        var customer = await customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
        if (customer is null || !customer.IsActive)
            return Error.Validation("Müşteri bulunamadı veya pasif");
        if (!customer.OnAccountAllowed)
            return Error.Validation("Bu müşteri için veresiye kapalı; yönetici müşteri kartından açabilir.");

        // A CreditLimit of zero or less skips the limit check. With Balance 900, limit 1000 and
        // on-account payments totalling 150, the sum of 1050 exceeds the limit and is rejected.
        var onAccountTotal = onAccount.Sum(p => p.Amount);
        if (customer.CreditLimit > 0m && customer.Balance + onAccountTotal > customer.CreditLimit)
            return Error.Validation($"Veresiye limiti aşılıyor. Borç: {customer.Balance:N2} / Limit: {customer.CreditLimit:N2}");

        return null;
    }

    private Task<string?> ResolveTaxNoAsync(IReadOnlyList<PaymentDto> payments, CancellationToken ct)
    {
        return ResolveTaxNoAsync(_customers, payments, ct);
    }

    internal static async Task<string?> ResolveTaxNoAsync(
        ICustomerRepository customers, IReadOnlyList<PaymentDto> payments, CancellationToken ct)
    {
        // The receipt buyer tax number comes from the first OnAccount payment's customer. It is
        // null when there is no such payment, no customer id, or no customer row.
        var customerId = payments.FirstOrDefault(p => p.Method == PaymentMethod.OnAccount)?.CustomerId;
        if (customerId is null) return null;
        return (await customers.GetByIdAsync(customerId.Value, ct).ConfigureAwait(false))?.TaxNo;
    }

    /// <summary>
    /// This helper wraps a message as a Conflict failure typed for FiscalPrepareResult, so the
    /// guard clauses can return it directly.
    /// </summary>
    private static Result<FiscalPrepareResult> Conflict(string message) =>
        Result.Failure<FiscalPrepareResult>(Error.Conflict(message));
}
