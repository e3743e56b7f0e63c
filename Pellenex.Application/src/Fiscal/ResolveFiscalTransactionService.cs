/*
 * Applies a manager's manual decision to a fiscal transaction. Outcomes other than ReceiptIssued
 * go to CloseAsync, which locks the row, marks it Completed or Rejected and saves it inside
 * FiscalHelpers.WriteAsync. For ReceiptIssued, the receipt and Z numbers are checked first. A read
 * scope then locks the row, runs the shared CheckAsync guards, requires an open cash session,
 * rejects a reused receipt number and validates the payment breakdown, passing its findings out
 * through the captured locals manual and requestedSummary. The sale is then written by
 * CompleteFiscalTransactionService.ExecuteManualAsync from a Success FiscalResult that carries an
 * audit JSON.
 */
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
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
/// Yönetici bir ÖKC kararı verince: cihazdaki fiş kesildiyse (girilen kırılımla) satışı yazar,
/// kesilmediyse işlemi reddedilmiş olarak kapatır. Cihaza tekrar sorulmaz —
/// fişin numarası ve kırılımı yöneticinin cihazdaki fişe bakıp girmesiyle belgelenir.
/// </summary>
public sealed class ResolveFiscalTransactionService
{
    /// <summary>
    /// ManualMessage is the result message when no breakdown was entered, and ManualPaymentsMessage
    /// when one was.
    /// </summary>
    public const string ManualMessage = "Fiş bilgisi yönetici tarafından elle girildi.";
    public const string ManualPaymentsMessage = "Fiş bilgisi ve ödeme kırılımı yönetici tarafından elle girildi.";
    /// <summary>
    /// ValidateBreakdownAsync returns this when no breakdown was given but the basket or the stored
    /// device result makes one necessary.
    /// </summary>
    public const string BreakdownRequiredMessage =
        "Bu işlemde birden çok ödeme var ya da cihazdan kısmi tahsilat bilgisi geldi; cihazdaki fişe bakıp " +
        "gerçekte tahsil edilen ödeme kırılımını (tip ve tutar) girin.";

    private readonly IUnitOfWork _uow;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly CompleteFiscalTransactionService _complete;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ILogger<ResolveFiscalTransactionService> _logger;
    /// <summary>
    /// Both optional dependencies default to null; with no payment method repository, any entry
    /// that carries a PaymentMethodId fails validation.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IPaymentMethodRepository? _paymentMethods;

    public ResolveFiscalTransactionService(
        IUnitOfWork uow, IFiscalTransactionRepository transactions,
        CompleteFiscalTransactionService complete, IPosSession session, IClock clock,
        ICashSessionRepository cashSessions, ILogger<ResolveFiscalTransactionService> logger,
        ITerminalRepository? terminals = null, IPaymentMethodRepository? paymentMethods = null)
    {
        _uow = uow; _transactions = transactions; _complete = complete; _session = session; _clock = clock;
        _cashSessions = cashSessions; _logger = logger; _terminals = terminals; _paymentMethods = paymentMethods;
    }

    public async Task<Result<FiscalCompletion>> ExecuteAsync(
        Guid transactionId, FiscalResolveOutcome outcome, string? receiptNo, string? zNo,
        IReadOnlyList<PaymentDto>? payments = null, CancellationToken ct = default)
    {
        // CloseAsync treats Reviewed specially and handles every other outcome as Rejected.
        if (outcome != FiscalResolveOutcome.ReceiptIssued)
            return await CloseAsync(transactionId, outcome, ct).ConfigureAwait(false);

        // The receipt is trimmed but otherwise kept as entered, so leading zeros survive; a blank
        // Z number becomes null.
        var receipt = receiptNo?.Trim();
        var z = string.IsNullOrWhiteSpace(zNo) ? null : zNo!.Trim();
        // Only ASCII digits pass: "0012" is accepted, while "12a" and an empty string are
        // rejected.
        if (string.IsNullOrEmpty(receipt) || !receipt.All(char.IsAsciiDigit))
            return Result.Failure<FiscalCompletion>(Error.Validation("Cihazdaki fişin numarasını girin (yalnız rakam)."));
        // "000" trims to an empty string and is refused, while "0012" trims to "12" and passes.
        if (receipt.TrimStart('0').Length == 0)
            return Result.Failure<FiscalCompletion>(Error.Unprocessable(
                "Fiş numarası yalnız sıfırdan oluşamaz; cihazdaki fişin numarasını girin."));
        // Her manuel çözüm denetim kaydı taşır: yönetici oturumu zorunlu.
        if (_session.UserId is not { } manager)
            return Result.Failure<FiscalCompletion>(Error.Forbidden("Yönetici oturumu gerekli."));
        // The Z check comes after the manager check, so a missing session is reported before a
        // malformed Z number.
        if (z != null && !z.All(char.IsAsciiDigit))
            return Result.Failure<FiscalCompletion>(Error.Validation("Z numarası yalnız rakam olmalı."));

        // Girilen ödeme kırılımı doğrulanır: tipler ÖKC tiplerinden olmalı (özel ödeme tipi yalnız Voucher
        // yöntemiyle ve etkin olmalı), tutarlar kuruş hassasiyetinde ve toplamı işlem toplamına eşit. Boş gelirse
        // işlem talebi (basket) ne dediyse o yazılır — tek ödemeli işlemlerde kırılım sormaya gerek kalmaz.
        IReadOnlyList<PaymentDto> manual = Array.Empty<PaymentDto>();
        // These two locals are filled in inside the read lambda and hold meaningful values only
        // when that scope succeeds.
        var requestedSummary = string.Empty;

        var read = await FiscalHelpers.ReadAsync(_uow, async () =>
        {
            // The same lock-then-CheckAsync sequence opens CloseAsync, so both paths apply the
            // same guards to the row.
            var tx = await _transactions.LockForUpdateAsync(transactionId, ct).ConfigureAwait(false);
            var refusal = await CheckAsync(tx, ct).ConfigureAwait(false);
            if (refusal != null) return Result.Failure<FiscalTransaction>(refusal);
            // Sale varsa işlem tamamlanmış.
            if (tx!.SaleId.HasValue)
                return Result.Failure<FiscalTransaction>(Error.Conflict("Bu işlemin satışı zaten yazılmış."));
            // The session user is checked again here, and an open cash session must exist for that
            // user, the session's branch and the transaction's terminal.
            if (_session.UserId is not { } userId || await _cashSessions.GetOpenForPosAsync(
                    userId, _session.BranchId, tx.TerminalId, false, ct).ConfigureAwait(false) == null)
                return Result.Failure<FiscalTransaction>(Error.ShiftRequired());
            // Searches for the same receipt number on this device and Z within the last 24 hours
            // of the clock, excluding this transaction's own Id so that it cannot conflict with
            // itself.
            if (await _transactions.ReceiptNoUsedAsync(tx.DeviceSerialNo, receipt, z,
                    _clock.UtcNow.AddHours(-24), tx.Id, ct).ConfigureAwait(false))
                return Result.Failure<FiscalTransaction>(Error.Conflict(
                    "Bu fiş numarası bu cihazda aynı Z içinde başka bir satışa kayıtlı; " +
                    "numarayı cihazdan yeniden kontrol edin."));
            var validated = await ValidateBreakdownAsync(tx, payments, ct).ConfigureAwait(false);
            if (validated.IsFailure) return Result.Failure<FiscalTransaction>(validated.Error);
            manual = validated.Value!;
            // Built from the basket's requested payments; when the basket cannot be read this is
            // an empty string.
            requestedSummary = string.Join(", ", RequestedPayments(tx).Select(p => $"{p.Type} {FiscalUnits.FormatKurus(p.AmountKurus)}"));
            return Result.Success(tx);
        }, ct).ConfigureAwait(false);
        if (read.IsFailure) return Result.Failure<FiscalCompletion>(read.Error!);
        var current = read.Value!;

        // Amounts are converted to kuruş for the device-style result; with no entered breakdown
        // the list is empty.
        var manualResults = manual
            .Select(p => new FiscalPaymentResult(
                FiscalPaymentMapper.ToFiscal(p.Method), FiscalUnits.ToKurus(p.Amount)))
            .ToList();
        // Denetim: yönetici bu işlemi elle çözdü — kimin kararı olduğu, girilen ve talep edilen kırılım
        // geriye dönük izlenir.
        var resolveDetail = FiscalJson.Serialize(new
        {
            manualResolve = true,
            managerUserId = manager,
            enteredPayments = manual.Select(p => new { method = p.Method.ToString(), amountKurus = FiscalUnits.ToKurus(p.Amount), paymentMethodId = (Guid?)p.PaymentMethodId }),
            requestedPayments = requestedSummary,
        });
        _logger.LogWarning("ÖKC işlemi {TransactionId}: yönetici {UserId} fişin kesildiğini bildirdi, fiş {ReceiptNo}. Girilen kırılım: {Entered}; talep: {Requested}.",
            current.Id, _session.UserId, receipt, manual.Count == 0 ? "(yok, talep edilen yazılır)" : string.Join(", ", manual.Select(p => $"{p.Method} {p.Amount:0.00}")), requestedSummary);
        // Passes null rather than an empty list when no breakdown was entered, and the message
        // shows which of the two cases applied.
        return await _complete.ExecuteManualAsync(transactionId, new FiscalResult(
            current.Id, current.BasketId, FiscalResultStatus.Success,
            manual.Count == 0 ? ManualMessage : ManualPaymentsMessage,
            receipt, z, null, current.DeviceSerialNo, null, _clock.UtcNow,
            null, manualResults, RawJson: resolveDetail),
            manager, manual.Count == 0 ? null : manual, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// İşlem talebindeki (basket) ödeme listesi; okunamazsa boş liste.
    /// </summary>
    private static IReadOnlyList<FiscalBasketPayment> RequestedPayments(FiscalTransaction tx)
    {
        // A JSON parse failure, or a basket with no payments, gives an empty list instead of an
        // exception.
        try { return FiscalJson.Deserialize<FiscalBasket>(tx.Basket)?.RequestedPayments ?? Array.Empty<FiscalBasketPayment>(); }
        catch (System.Text.Json.JsonException) { return Array.Empty<FiscalBasketPayment>(); }
    }

    /// <summary>
    /// Kırılımı doğrular. Girilmediyse: tek talepte kırılım sormadan talep edilen yazılır; birden çok ödemeli
    /// talepte ya da cihaz ödeme bilgisi bildirdiyse kırılım istenir. Girildiyse: tipler ÖKC'den olmalı
    /// (özel ödeme tipi yalnız Voucher yöntemiyle ve etkin olmalı), tutarlar kuruş hassasiyetinde ve
    /// toplamı işlem toplamına eşit olmalı.
    /// </summary>
    private async Task<Result<IReadOnlyList<PaymentDto>>> ValidateBreakdownAsync(
        FiscalTransaction tx, IReadOnlyList<PaymentDto>? payments, CancellationToken ct)
    {
        // An empty list is treated the same as null. For example, a basket of Cash plus Card has a
        // count of 2, which is more than 1, so the breakdown is required. Any non-empty payment
        // list in the stored device result also forces it.
        if (payments == null || payments.Count == 0)
        {
            var deviceRefusal = FiscalJson.Deserialize<FiscalResult>(tx.Result)?.Payments;
            if (RequestedPayments(tx).Count > 1 || deviceRefusal is { Count: > 0 })
                return Fail(Error.Unprocessable(BreakdownRequiredMessage));
            return Result.Success<IReadOnlyList<PaymentDto>>(Array.Empty<PaymentDto>());
        }
        long total = 0;
        foreach (var p in payments)
        {
            // Enum.IsDefined rejects cast values outside the enum, and only Cash, Card and Voucher
            // are accepted.
            if (!Enum.IsDefined(p.Method) || p.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Voucher))
                return Fail(Error.Validation("Ödeme tipi ÖKC'de geçerli değil (nakit, kart ya da yemek kartı olmalı)."));
            // The amount must survive a round-trip through kuruş unchanged; for example, 12.345
            // cannot be expressed in whole kuruş, so the round-trip differs and the entry is
            // refused.
            if (p.Amount <= 0 || p.Amount != FiscalUnits.FromKurus(FiscalUnits.ToKurus(p.Amount)))
                return Fail(Error.Validation("Ödeme tutarı sıfırdan büyük ve kuruş hassasiyetinde olmalı."));
            if (p.PaymentMethodId is { } voucherId)
            {
                if (p.Method != PaymentMethod.Voucher)
                    return Fail(Error.Validation("Özel ödeme tipi Voucher yöntemiyle gönderilmeli."));
                // When there is no repository, def stays null and the entry fails just as it would
                // for an unknown or inactive method.
                var def = _paymentMethods is null ? null : await _paymentMethods.GetByIdAsync(voucherId, ct).ConfigureAwait(false);
                if (def is null || !def.IsActive)
                    return Fail(Error.Validation("Ödeme tipi bulunamadı ya da pasif."));
            }
            // The sum is kept in long kuruş so that it can be compared exactly with TotalKurus.
            total += FiscalUnits.ToKurus(p.Amount);
        }
        // For example, with a transaction total of 15000 kuruş, Cash 100.00 plus Card 49.99 sums
        // to 14999, so the entry is refused.
        if (total != tx.TotalKurus)
            return Fail(Error.Unprocessable($"Ödeme kırılımının toplamı ({FiscalUnits.FormatKurus(total)} TL) işlem toplamına ({FiscalUnits.FormatKurus(tx.TotalKurus)} TL) eşit olmalı."));
        // Each entry is rebuilt, keeping only its method, amount and PaymentMethodId from the
        // input.
        return Result.Success<IReadOnlyList<PaymentDto>>(payments.Select(p =>
            new PaymentDto(p.Method, p.Amount, 0m, null, PaymentMethodId: p.PaymentMethodId)).ToList());
    }

    private static Result<IReadOnlyList<PaymentDto>> Fail(Error e) => Result.Failure<IReadOnlyList<PaymentDto>>(e);

    /// <summary>
    /// This runs inside a write scope, so the status change persists; the label string is passed to
    /// FiscalHelpers.WriteAsync along with the logger.
    /// </summary>
    private Task<Result<FiscalCompletion>> CloseAsync(Guid transactionId, FiscalResolveOutcome outcome, CancellationToken ct) =>
        FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC çözüm", async () =>
        {
            var tx = await _transactions.LockForUpdateAsync(transactionId, ct).ConfigureAwait(false);
            var refusal = await CheckAsync(tx, ct).ConfigureAwait(false);
            if (refusal != null) return Result.Failure<FiscalCompletion>(refusal);

            if (outcome == FiscalResolveOutcome.Reviewed)
            {
                if (!tx!.SaleId.HasValue)
                    return Result.Failure<FiscalCompletion>(Error.Conflict("Bu işlemin satışı yok; fişin kesilip kesilmediğini seçin."));
                // Reviewed requires a sale to already exist, while the else branch requires that
                // none does, so the two outcomes are mutually exclusive on SaleId.
                tx.Status = FiscalTransactionStatus.Completed; // satış yazıldı, fiş zaten kesilmişti — yalnız kontrol edildi
                // The note is appended to any existing error, and Trim drops the leading space
                // when Error was null or empty.
                tx.Error = (tx.Error + " Yönetici kontrol etti.").Trim();
            }
            else // Rejected — cihazda fiş kesilmedi
            {
                if (tx!.SaleId.HasValue)
                    return Result.Failure<FiscalCompletion>(Error.Conflict("Bu işlemin satışı yazılmış; satışı iade/iptal edin."));
                tx.Status = FiscalTransactionStatus.Rejected;
                // Rejected overwrites any previous error text rather than appending to it.
                tx.Error = "Yönetici kontrol etti: cihazda fiş kesilmedi.";
            }
            // Both branches stamp the completion time and the deciding user before saving.
            tx.CompletedAtUtc = _clock.UtcNow;
            tx.UpdatedBy = _session.UserId;

            await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
            _logger.LogWarning("ÖKC işlemi {TransactionId}: yönetici {UserId} kararı {Outcome}.", tx.Id, _session.UserId, outcome);
            return Result.Success(FiscalHelpers.ToCompletion(tx));
        }, ct);

    /// <summary>
    /// Returns null when the transaction may be resolved; otherwise it returns the first refusal
    /// found, checking in order for a missing row, a foreign terminal, a wrong status and a
    /// device-reported success.
    /// </summary>
    private async Task<Error?> CheckAsync(FiscalTransaction? tx, CancellationToken ct)
    {
        if (tx is null) return Error.NotFound("ÖKC işlemi");
        // İşlem bu POS'un cihazına ait olmalı.
        if (await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals, tx, ct).ConfigureAwait(false) is { } denied)
            return denied;
        // Only Pending and NeedsAttention transactions can be resolved, so a second decision on the
        // same transaction gets a conflict.
        if (tx.Status is not (FiscalTransactionStatus.Pending or FiscalTransactionStatus.NeedsAttention))
            return Error.Conflict("Bu işlem kontrol beklemiyor.");
        // Cihaz fişi onayladıysa ve satış henüz yazılmadıysa elle çözüm yerine yeniden iletim gerekir.
        var cached = FiscalJson.Deserialize<FiscalResult>(tx.Result);
        // A device Success with no sale yet blocks manual resolution unless ManualResultBy is
        // already set on the row.
        if (!tx.SaleId.HasValue && cached is not null && cached.Status == FiscalResultStatus.Success
            && tx.ManualResultBy is null)
            return Error.Conflict("Cihaz bu işlemin fişini bildirdi; sorunu giderip \"Yeniden ilet\" ile tamamlayın.");
        return null;
    }
}
