/*
 * Completes a pending fiscal transaction once a device result arrives, whether from the Agent,
 * from TSM, from a manager's manual entry, or by replaying a result already stored on the
 * transaction. Every entry point feeds ExecuteAsync. ExecuteAsync opens a ReadCommitted unit of
 * work, locks the transaction row and runs its guards: id match, channel, already-linked sale,
 * required status, and signature and device checks. It then either records a non-success outcome
 * or writes the sale through one of three writers chosen by the transaction Kind. The writers
 * share payment mapping, kuruş total checks and the open-shift lookup, and FinishSaleWriteAsync or
 * WriteSaleAsync then links the sale and sets Completed or NeedsAttention. When a writer fails or
 * an exception escapes, the unit of work is rolled back and MarkNeedsAttentionAsync stores the
 * result in a fresh unit of work, so the paid outcome is kept.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Domain.Sales;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using DomainFiscalStatus = Pellenex.Domain.Fiscal.FiscalTransactionStatus;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Bekleyen bir saklı işlemin SONUCUNU tamamlar (cihaz cevabı geriye dönük eşleştiğinde):
/// Agent'tan gelen sonucu işler; başarılıysa orijinal imzalı isteğe denk düşen sales yazar
/// ve bağlar; başarısızsa durumu işler. Server asenkron akışı ile Agent'ın eager fallback'i
/// arasında yarışı engellemek için tüm akış TEK transaction'da, kasa satırı kilidi altında
/// koştur: iki gelen çağrıdan ikincisi kilidi alınca işlemi zaten tamamlanmış görür. Satış
/// yazılamazsa (ödeme uyuşmazlığı) transaction geri alınır, işlem NeedsAttention'a çekilir.
/// </summary>
public sealed partial class CompleteFiscalTransactionService
{
    /// <summary>
    /// Shared unit of work: every path that calls BeginAsync ends with a CommitAsync or
    /// RollbackAsync before the next BeginAsync, which is why MarkNeedsAttentionAsync is only
    /// called after the first unit of work was rolled back.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Used only by WriteSaleAsync, to write a brand-new sale from the checkout snapshot's plan.
    /// </summary>
    private readonly CheckoutSaleService _checkout;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<CompleteFiscalTransactionService> _logger;
    /// <summary>
    /// Optional collaborators, each checked before use: the writers for Kind "SaleClose" and
    /// "SalePartial" fail as Unexpected without _sales or _close. Without _devices an Agent result
    /// fails as Unavailable. Without _billGroups no group allocation hook is built.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly ISaleRepository? _sales;
    private readonly CloseSaleWithPaymentService? _close;
    private readonly IFiscalDeviceRepository? _devices;
    /// <summary>
    /// Falls back to FiscalSignaturePolicy.Default; its RequireAgentSignature decides whether an
    /// unsigned result from a terminal with no key is rejected or parked for review.
    /// </summary>
    private readonly FiscalSignaturePolicy _signaturePolicy;
    private readonly IBillGroupRepository? _billGroups;

    /// <summary>İmzası Agent anahtarıyla doğrulanamayan sonuç için açıklama.</summary>
    public const string SignatureInvalidMessage =
        "ÖKC sonucu Agent imzasıyla doğrulanamadı; sonuç kabul edilmedi. Agent yeniden kurulduysa yönetici ÖKC ayarlarından cihazı yeniden eşitlemeli, ardından \"Yeniden ilet\" ile tamamlayın.";

    /// <summary>Agent anahtarı hiç eşitlenmediyse (eski Agent).</summary>
    public const string SignatureMissingMessage =
        "ÖKC sonucu imzasız; bu sunucuda Agent imzası zorunlu. Agent'ı güncelleyip cihazı eşitleyin, ardından \"Yeniden ilet\" ile tamamlayın.";

    /// <summary>
    /// Agent'ın ürettiği anahtar yönetici ÖKC sayfasından onaylanmayı bekliyor.
    /// </summary>
    public const string SignaturePendingApprovalMessage =
        "ÖKC Agent'ının imza anahtarı yönetici onayı bekliyor; sonuç kabul edilmedi. Yönetici Yönetim › ÖKC ekranından anahtarı onaylayınca \"Yeniden ilet\" ile tamamlayın.";

    /// <summary>
    /// Returned as Unavailable when no device repository is wired, so the signature can't be
    /// checked; the unit of work is rolled back and the transaction keeps its state.
    /// </summary>
    public const string SignatureCheckUnavailableMessage =
        "ÖKC sonucunun imzası şu an doğrulanamadı; sonuç kabul edilmedi, işlem değişmedi. Biraz sonra \"Yeniden ilet\" ile tekrar deneyin.";

    /// <summary>
    /// Stored in tx.Error, after SignatureUnverifiedMarker, when an unsigned result from a terminal
    /// with no Agent key is parked in NeedsAttention.
    /// </summary>
    public const string SignatureUnverifiedNeedsReviewMessage =
        "ÖKC sonucu imzasız ve kasada Agent imza anahtarı yok; doğrulanamadığı için satış yazılmadı. İşlem kontrol listesinde: " +
        "cihazı kontrol edip yönetici kararıyla kapatın; Agent'ı güncelleyip cihazı eşitleyin.";

    /// <summary>
    /// Prefix placed before SignatureUnverifiedNeedsReviewMessage in tx.Error, separated by a
    /// period and a space.
    /// </summary>
    private const string SignatureUnverifiedMarker = "İmza doğrulanamadı";

    /// <summary>
    /// Written to tx.Error with the reason from DeviceMismatch appended in parentheses.
    /// </summary>
    public const string DeviceMismatchMessage =
        "ÖKC sonucu bu kasaya kayıtlı cihazdan gelmedi (sicil no uyuşmuyor ya da simülatör sonucu); satış yazılmadı. " +
        "İşlem kontrol listesinde: cihazı kontrol edip yönetici kararıyla kapatın.";

    /// <summary>
    /// Returned as Unprocessable for any non-TSM source whose receipt number is empty, whitespace
    /// or only zeros.
    /// </summary>
    public const string EmptyReceiptMessage = "ÖKC sonucunda geçerli fiş numarası yok (boş ya da yalnız sıfır); sonuç kabul edilmedi.";

    /// <summary>
    /// The one device Vendor value under which a simulated result is accepted; the comparison is
    /// ordinal, so case must match exactly.
    /// </summary>
    public const string SimulatorVendor = "Simulator";

    /// <summary>
    /// Returned when a transaction already linked to a sale receives a result whose outcome differs
    /// from the stored one according to SameOutcome.
    /// </summary>
    public const string SecondResultRejectedMessage =
        "Bu ÖKC işlemi farklı bir fiş sonucuyla zaten tamamlandı; ikinci sonuç kabul edilmedi. " +
        "Cihazda ikinci fiş kesildiyse çift tahsilat olabilir: cihazı kontrol edin, gerekirse iade yapın (işlem kontrol listesinde).";

    /// <summary>
    /// Returned by RedeliverStoredAsync when the stored Result is absent, not a success, belongs to
    /// another transaction id, or was entered manually.
    /// </summary>
    public const string NoStoredResultMessage =
        "Bu işlem için sunucuda saklı bir cihaz sonucu yok. Cihazın son fişine bakıp yönetici \"Fiş kesildi\" ya da \"Fiş kesilmedi\" ile kapatsın.";

    /// <summary>
    /// Returned when an Agent result targets a transaction flagged IsTsm.
    /// </summary>
    public const string TsmChannelMessage =
        "Bu ÖKC işleminin sonucu TSM'den (bulut) alınır; POS'tan tamamlanamaz. Sonuç sunucu tarafından otomatik işlenir.";

    public CompleteFiscalTransactionService(
        IUnitOfWork uow,
        CheckoutSaleService checkout,
        IFiscalTransactionRepository transactions,
        ICashSessionRepository cashSessions,
        IPosSession session,
        IClock clock,
        ILogger<CompleteFiscalTransactionService> logger,
        ITerminalRepository? terminals = null,
        ISaleRepository? sales = null,
        CloseSaleWithPaymentService? close = null,
        IFiscalDeviceRepository? devices = null,
        FiscalSignaturePolicy? signaturePolicy = null,
        IBillGroupRepository? billGroups = null)
    {
        _uow = uow;
        _checkout = checkout;
        _transactions = transactions;
        _cashSessions = cashSessions;
        _session = session;
        _clock = clock;
        _logger = logger;
        _terminals = terminals;
        _sales = sales;
        _close = close;
        _devices = devices;
        _signaturePolicy = signaturePolicy ?? FiscalSignaturePolicy.Default;
        _billGroups = billGroups;
    }

    /// <summary>Agent sonucu: sonuç imza + cihaz kurallarından geçer.</summary>
    public Task<Result<FiscalCompletion>> ExecuteFromAgentAsync(
        Guid transactionId,
        FiscalResult result,
        CancellationToken ct = default)
        => ExecuteAsync(transactionId, result, ct, verifySignature: true, resultSource: "Agent");

    /// <summary>
    /// Saklı cihaz sonucunu (Message'taki "[Cihaz sonucu saklandı: ...]") yeniden oynatır; kaydın kaynak
    /// etiketi korunur.
    /// </summary>
    public async Task<Result<FiscalCompletion>> RedeliverStoredAsync(
        Guid transactionId,
        CancellationToken ct = default)
    {
        // Read-only look: the row is loaded with GetByIdAsync and terminal ownership is checked
        // inside a unit of work that the finally block always rolls back, so this step writes
        // nothing; ExecuteAsync later locks the row in its own unit of work.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        Error? ownershipError;
        FiscalTransaction? tx;
        try
        {
            tx = await _transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
            // Ownership is checked only for an existing row; a missing row is reported as NotFound
            // after the rollback.
            ownershipError = tx is null
                ? null
                : await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals, tx, ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }

        if (tx is null)
            return Result.Failure<FiscalCompletion>(Error.NotFound("ÖKC işlemi"));
        if (ownershipError is not null)
            return Result.Failure<FiscalCompletion>(ownershipError);

        // Replay needs a stored Success result carrying this transaction's id and no manual
        // author; a null deserialization or any other stored status gives NoStoredResultMessage.
        var stored = FiscalJson.Deserialize<FiscalResult>(tx.Result);
        if (stored is null || stored.Status != FiscalResultStatus.Success ||
            stored.TransactionId != tx.Id || tx.ManualResultBy is not null)
        {
            return Result.Failure<FiscalCompletion>(Error.Conflict(NoStoredResultMessage));
        }

        // Replay is allowed when a sale is already linked, in which case ExecuteAsync only
        // compares outcomes, or when the transaction waits in NeedsAttention.
        if (tx.SaleId is null && tx.Status != DomainFiscalStatus.NeedsAttention)
            return Result.Failure<FiscalCompletion>(Error.Conflict("Bu işlem kontrol beklemiyor."));

        // The replay passes no verifySignature flag, so it runs with the default false. It pins
        // requireStatus to NeedsAttention only when no sale is linked, and passes the
        // transaction's recorded ResultSource so the source label is kept.
        _logger.LogInformation(
            "ÖKC işlemi {TransactionId}: saklı cihaz sonucu yeniden işleniyor (fiş {ReceiptNo}).",
            tx.Id, stored.ReceiptNo);
        // Kaynak etiketi korunur.
        return await ExecuteAsync(transactionId, stored, ct, requireStatus: tx.SaleId is not null ? null : DomainFiscalStatus.NeedsAttention, resultSource: tx.ResultSource).ConfigureAwait(false);
    }

    /// <summary>TSM sonucu: imza doğrulaması yapılmaz.</summary>
    public Task<Result<FiscalCompletion>> ExecuteFromTsmAsync(
        Guid transactionId,
        FiscalResult result,
        CancellationToken ct = default)
        => ExecuteAsync(transactionId, result, ct, verifySignature: false, resultSource: "Tsm");

    /// <summary>
    /// Yönetici yolu (Manual kaynak): imza doğrulamasından muaftır; yalnız NeedsAttention durumundaki
    /// işlem tamamlanır. <paramref name="manualPayments"/>: yöneticinin girdiği ödemeler; verilirse
    /// cihazın bildirdiği ödemelerin yerine bunlar yazılır.
    /// </summary>
    internal Task<Result<FiscalCompletion>> ExecuteManualAsync(
        Guid transactionId,
        FiscalResult result,
        Guid manualBy,
        IReadOnlyList<PaymentDto>? manualPayments = null,
        CancellationToken ct = default)
        => ExecuteAsync(
            transactionId,
            result,
            ct,
            requireStatus: DomainFiscalStatus.NeedsAttention,
            manualResultBy: manualBy,
            manualPayments: manualPayments,
            resultSource: "Manual");

    /// <summary>
    /// Ortak tamamlama akışı, işlem satırı kilidi altında: TSM işlemi POS'tan tamamlanmaz; satışı
    /// yazılmış işlem aynı sonucu idempotent kabul eder, farklısını reddeder; Agent sonucu imza ve
    /// cihaz denetiminden geçer; başarısız sonuç durumu işler; başarılı sonuç türüne göre satışı
    /// yazar. Satış yazılamazsa işlem NeedsAttention'a çekilir.
    /// </summary>
    private async Task<Result<FiscalCompletion>> ExecuteAsync(
        Guid transactionId, FiscalResult result, CancellationToken ct, bool verifySignature = false,
        DomainFiscalStatus? requireStatus = null, Guid? manualResultBy = null,
        IReadOnlyList<PaymentDto>? manualPayments = null, string? resultSource = null)
    {
        // Success means Status Success and not Uncertain. An uncertain success is sent through
        // ApplyNonSuccess, whose default branch puts an unsettled transaction into NeedsAttention.
        // This flag also decides whether an exception parks the transaction.
        var success = result.Status == FiscalResultStatus.Success && !result.Uncertain;
        // ReadCommitted together with the row lock below serialises concurrent completions: a
        // second caller blocks on the lock and then sees the first caller's SaleId or status.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The result must name the locked transaction; a missing row and a result carrying
            // another transaction id both give NotFound.
            var tx = await _transactions.LockForUpdateAsync(transactionId, ct).ConfigureAwait(false);
            if (tx is null || result.TransactionId != tx.Id)
                return await RollbackWith(Result.Failure<FiscalCompletion>(Error.NotFound("ÖKC işlemi")), ct).ConfigureAwait(false);
            // On a TSM transaction only the "Agent" source is refused here; TSM, manual and replay
            // paths continue.
            if (tx.IsTsm && resultSource == "Agent")
                return await RollbackWith(Result.Failure<FiscalCompletion>(Error.Conflict(TsmChannelMessage)), ct).ConfigureAwait(false);
            // Idempotent resend: once a sale is linked, a result with the same outcome returns the
            // existing completion and a different one returns a Conflict. Both roll back, and this
            // runs before the requireStatus check.
            if (tx.SaleId is not null)
            {
                var stored = FiscalJson.Deserialize<FiscalResult>(tx.Result);
                return await RollbackWith(stored is not null && SameOutcome(stored, tx.ManualResultBy is not null, result)
                    ? Result.Success(FiscalHelpers.ToCompletion(tx))
                    : Result.Failure<FiscalCompletion>(Error.Conflict(SecondResultRejectedMessage)), ct).ConfigureAwait(false);
            }
            // Used by the manual and replay paths; for example, a manual completion of a Pending
            // transaction is refused as a Conflict.
            if (requireStatus is { } required && tx.Status != required)
                return await RollbackWith(Result.Failure<FiscalCompletion>(Error.Conflict("Bu işlem kontrol beklemiyor.")), ct).ConfigureAwait(false);

            // Only the Agent path verifies; the registered device is looked up by the
            // transaction's terminal, and a null device reaches CheckSignature with no key.
            if (verifySignature)
            {
                if (_devices is null)
                    return await RollbackWith(Result.Failure<FiscalCompletion>(Error.Unavailable(SignatureCheckUnavailableMessage)), ct).ConfigureAwait(false);
                var device = await _devices.GetByTerminalAsync(tx.TerminalId, ct).ConfigureAwait(false);
                // A signature error rolls back with the row unchanged; needsReview means there was
                // no key at all and the result must be parked.
                var signatureError = CheckSignature(tx, device, result, out var needsReview);
                if (signatureError is not null)
                    return await RollbackWith(Result.Failure<FiscalCompletion>(signatureError), ct).ConfigureAwait(false);
                // An unverifiable unsigned result takes precedence. Otherwise, for a successful
                // result only, a device mismatch yields its reason; a failed result skips the
                // device check.
                var review = needsReview ? $"{SignatureUnverifiedMarker}. {SignatureUnverifiedNeedsReviewMessage}"
                    : success && DeviceMismatch(device, result) is { } mismatch ? $"{DeviceMismatchMessage} ({mismatch})" : null;
                // Parking commits NeedsAttention with the sanitized result, the source and the
                // review text, but writes no sale.
                if (review is not null)
                {
                    tx.Status = DomainFiscalStatus.NeedsAttention;
                    tx.Result = FiscalJson.Serialize(FiscalResultSanitizer.Sanitize(result));
                    tx.ResultSource = resultSource;
                    tx.Error = review;
                    tx.UpdatedBy = _session.UserId;
                    await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
                    await _uow.CommitAsync(ct).ConfigureAwait(false);
                    return Result.Success(FiscalHelpers.ToCompletion(tx));
                }
            }

            // ApplyNonSuccess may leave the row alone (already settled, stored success, or another
            // basket), in which case UpdateAsync is skipped. The commit still runs and the caller
            // gets the current state.
            if (!success)
            {
                if (ApplyNonSuccess(tx, result))
                {
                    tx.ResultSource = resultSource ?? tx.ResultSource;
                    await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
                }
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Success(FiscalHelpers.ToCompletion(tx));
            }

            // Fiş numarası boş ya da yalnız sıfırsa sonuç kabul edilmez (TSM'de fiş no gelmeyebilir: kontrol listesine
            // düşer). Aynı cihazda son 24 saatte kullanılmış numara da kontrol listesine düşer; Z no yazılmaz.
            var receipt = result.ReceiptNo?.Trim();
            // A receipt problem doesn't reject the result: the sale is still written, the
            // transaction ends in NeedsAttention, and ZNo is left out of the stamp.
            string? receiptProblem = null;
            // "0000" trims to empty and counts as missing, while "0012" passes. Agent and manual
            // results are then rejected, and a TSM result goes on with a problem note. Non-empty
            // numbers are checked for reuse on the same serial (result, then transaction, then
            // empty string) within the last 24 hours, excluding this transaction.
            if (string.IsNullOrEmpty(receipt) || receipt.TrimStart('0').Length == 0)
            {
                if (resultSource != "Tsm")
                    return await RollbackWith(Result.Failure<FiscalCompletion>(Error.Unprocessable(EmptyReceiptMessage)), ct).ConfigureAwait(false);
                receiptProblem = "TSM sonucunda fiş numarası yok.";
            }
            else if (await _transactions.ReceiptNoUsedAsync(result.DeviceSerialNo ?? tx.DeviceSerialNo ?? "", receipt, result.ZNo,
                         _clock.UtcNow.AddHours(-24), tx.Id, ct).ConfigureAwait(false))
                receiptProblem = $"Fiş numarası {receipt} bu cihazda başka bir işleme de kayıtlı.";

            // For non-manual paths this clears ManualResultBy to null, which makes a later
            // SameOutcome compare full content rather than receipt numbers.
            tx.ManualResultBy = manualResultBy;
            tx.ResultSource = resultSource ?? tx.ResultSource;
            // The writer is chosen by Kind; an unknown Kind becomes an Unexpected failure and is
            // parked like any other writer failure.
            var written = tx.Kind switch
            {
                "Sale" => await WriteSaleAsync(tx, result, receiptProblem, manualPayments, ct).ConfigureAwait(false),
                "SaleClose" => await WriteCloseAsync(tx, result, receiptProblem, manualPayments, ct).ConfigureAwait(false),
                "SalePartial" => await WritePartialAsync(tx, result, receiptProblem, manualPayments, ct).ConfigureAwait(false),
                _ => Result.Failure<FiscalCompletion>(Error.Unexpected($"Bilinmeyen ÖKC işlem türü: {tx.Kind}")),
            };
            // A writer failure rolls back the whole unit of work, including the ManualResultBy and
            // ResultSource edits above. MarkNeedsAttentionAsync then records NeedsAttention in a
            // new unit of work, with the failure message as the reason.
            if (written.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return await MarkNeedsAttentionAsync(transactionId, result, written.Error!.Message, manualResultBy, ct, resultSource).ConfigureAwait(false);
            }
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return written;
        }
        catch (Exception ex)
        {
            // Rollback uses CancellationToken.None so it still runs for a cancelled request. Only
            // a success is then parked, because the device took payment; a failed result just
            // returns a generic error.
            _logger.LogError(ex, "ÖKC sonucu işlenemedi: {TransactionId}", transactionId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return success
                ? await MarkNeedsAttentionAsync(transactionId, result, "beklenmeyen sunucu hatası", manualResultBy, ct, resultSource).ConfigureAwait(false)
                : Result.Failure<FiscalCompletion>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Sonuç kasaya kayıtlı cihazdan gelmediyse nedenini döndürür (simülatör sonucu ya da sicil no uyuşmazlığı).
    /// </summary>
    private static string? DeviceMismatch(FiscalDevice? device, FiscalResult result)
    {
        // With no registered device or no serial on it, there is nothing to compare and no
        // mismatch is reported.
        if (device is null || string.IsNullOrWhiteSpace(device.SerialNo))
            return null;
        // A simulated result passes only when the registered device's Vendor is exactly
        // SimulatorVendor.
        if (result.Simulated && !string.Equals(device.Vendor, SimulatorVendor, StringComparison.Ordinal))
            return $"simülatör sonucu, kasada kayıtlı cihaz {device.SerialNo}";
        // Both serials are trimmed and compared ignoring case, so " ABC1 " matches "abc1"; a
        // missing reported serial is shown as "(yok)" in the reason.
        var reported = result.DeviceSerialNo?.Trim();
        return string.Equals(reported, device.SerialNo.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : $"sonuç sicil no {reported ?? "(yok)"}, kayıtlı cihaz {device.SerialNo}";
    }

    /// <summary>
    /// Başarısız cihaz sonucunu (vazgeçildi/hazır değil/hata/belirsiz) işleme uygular. Daha önce sonuçlanmış
    /// ya da saklı başarılı sonucu olan işleme, başka sepete ait sonuç uygulanmaz.
    /// </summary>
    private bool ApplyNonSuccess(FiscalTransaction tx, FiscalResult result)
    {
        // Settled states and NeedsAttention are never overwritten by a non-success result;
        // returning false makes the caller skip UpdateAsync.
        if (tx.Status is DomainFiscalStatus.Completed or DomainFiscalStatus.Cancelled
            or DomainFiscalStatus.Failed or DomainFiscalStatus.NeedsAttention)
            return false;
        // A stored success that has no sale yet, such as a parked one, is kept over a later
        // failure.
        var stored = FiscalJson.Deserialize<FiscalResult>(tx.Result);
        if (stored is { Status: FiscalResultStatus.Success })
            return false;
        // The result must carry the transaction's BasketId, otherwise it is ignored.
        if (result.BasketId != tx.BasketId)
            return false;
        var now = _clock.UtcNow;
        tx.Result = FiscalJson.Serialize(FiscalResultSanitizer.Sanitize(result));
        tx.UpdatedBy = _session.UserId;
        // Each default text below is used only when the result has no Message. Cancelled and
        // Voided close the transaction with a completion time; DeviceNotReady returns it to
        // Pending; every other status becomes NeedsAttention when Uncertain, otherwise Failed.
        switch (result.Status)
        {
            case FiscalResultStatus.Cancelled:
            case FiscalResultStatus.Voided:
                tx.Status = DomainFiscalStatus.Cancelled;
                tx.Error = result.Message ?? "Kasiyer cihazda vazgeçti; fiş kesilmedi.";
                tx.CompletedAtUtc = now;
                break;
            case FiscalResultStatus.DeviceNotReady:
                // Pending leaves CompletedAtUtc untouched, so the transaction stays open for
                // another attempt.
                tx.Status = DomainFiscalStatus.Pending;
                tx.Error = result.Message ?? "ÖKC hazır değil (bağlı değil ya da satış ekranında değil).";
                break;
            default:
                // An uncertain Success also lands here, because the caller treats it as
                // non-success.
                if (result.Uncertain)
                {
                    tx.Status = DomainFiscalStatus.NeedsAttention;
                    tx.Error = result.Message ?? "Cihazda fiş kesilip kesilmediği belirsiz; ÖKC'den son fişi kontrol edin.";
                }
                else
                {
                    tx.Status = DomainFiscalStatus.Failed;
                    tx.Error = result.Message ?? "ÖKC hatası; fiş kesilmedi.";
                    tx.CompletedAtUtc = now;
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Başarılı cihaz sonucundan yeni satışı (checkout snapshot'ı) cihazın ödemeleriyle yazar; tutar farkı
    /// ya da fiş sorunu işlemi NeedsAttention'a çeker.
    /// </summary>
    private async Task<Result<FiscalCompletion>> WriteSaleAsync(
        FiscalTransaction tx,
        FiscalResult result,
        string? receiptProblem,
        IReadOnlyList<PaymentDto>? manualPayments,
        CancellationToken ct)
    {
        // The request column holds the checkout snapshot; a snapshot without a Plan fails, and the
        // caller parks that failure.
        var snapshot = FiscalJson.Deserialize<FiscalCheckoutSnapshot>(tx.Request);
        if (snapshot?.Plan is null)
            return Result.Failure<FiscalCompletion>(Error.Unexpected("ÖKC işlem snapshot'ı okunamadı."));

        // A non-empty manual payment list replaces the device's payments. Otherwise the mapper
        // matches device payments against the plan's payments and the basket's requested payments,
        // which are null when the Basket JSON can't be read.
        var mapping = manualPayments is { Count: > 0 }
            ? FiscalPaymentMapper.FromManual(manualPayments, snapshot.Plan.Payments, tx.TotalKurus)
            : FiscalPaymentMapper.Map(result, snapshot.Plan.Payments, tx.TotalKurus, RequestedFiscalPayments(tx));
        var payments = mapping.Payments;
        var deviceKurus = mapping.DeviceTotalKurus;
        // Two totals are checked in kuruş: the device's reported total and the sum of the mapped
        // payments. For example, a transaction total of 10000 with a device total of 10000 and
        // payments of 9950 notes a mismatch, yet the sale is still written with the device
        // payments.
        var paidKurus = payments.Sum(p => FiscalUnits.ToKurus(p.Amount));

        string? mismatch = null;
        if (deviceKurus != tx.TotalKurus || paidKurus != tx.TotalKurus)
        {
            mismatch = $"Cihaz toplamı {FiscalUnits.FormatKurus(deviceKurus)} TL (ödeme {FiscalUnits.FormatKurus(paidKurus)} TL), " +
                       $"Pellenex toplamı {FiscalUnits.FormatKurus(tx.TotalKurus)} TL. Satış cihazın ödemeleriyle yazıldı; kontrol edin.";
        }
        // A receipt problem is appended to the mismatch text, or stands alone with a request to
        // check.
        if (receiptProblem is not null)
            mismatch = mismatch is null ? receiptProblem + " Kontrol edin." : mismatch + " " + receiptProblem;

        // A session user and an open cash session on this transaction's terminal are required;
        // without them the result is ShiftRequired, which the caller turns into NeedsAttention.
        CashSession? shift = _session.UserId is { } userId
            ? await _cashSessions.GetOpenForPosAsync(userId, _session.BranchId, tx.TerminalId, true, ct).ConfigureAwait(false)
            : null;
        if (shift is null)
            return Result.Failure<FiscalCompletion>(Error.ShiftRequired());

        // ZNo is stamped only when the receipt number had no problem; the serial falls back to the
        // one already on the transaction.
        var stamp = new FiscalStamp(
            tx.Id,
            result.ReceiptNo,
            receiptProblem is null ? result.ZNo : null,
            result.EkuNo,
            result.DeviceSerialNo ?? tx.DeviceSerialNo,
            result.DocumentUuid);
        // Only the plan's Payments are replaced, via a with-expression; the other plan fields are
        // kept as they were when the checkout was prepared.
        var written = await _checkout.WriteAsync(
            snapshot.Plan with { Payments = payments }, shift, stamp, false, ct, null, false, null).ConfigureAwait(false);
        if (written.IsFailure)
            return Result.Failure<FiscalCompletion>(written.Error);

        // SaleId links the transaction, so later calls take the idempotent branch in ExecuteAsync.
        // BasketId is overwritten only by a non-empty value from the result.
        tx.SaleId = written.Value.Id;
        tx.Status = mismatch is null ? DomainFiscalStatus.Completed : DomainFiscalStatus.NeedsAttention;
        tx.Error = mismatch;
        tx.Result = FiscalJson.Serialize(FiscalResultSanitizer.Sanitize(result));
        tx.BasketId = result.BasketId == Guid.Empty ? tx.BasketId : result.BasketId;
        tx.DeviceSerialNo = result.DeviceSerialNo ?? tx.DeviceSerialNo;
        tx.CompletedAtUtc = _clock.UtcNow;
        tx.UpdatedBy = _session.UserId;
        await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
        if (mismatch is not null)
            _logger.LogWarning("ÖKC tutar uyuşmazlığı {TransactionId}: {Mismatch}", tx.Id, mismatch);
        return Result.Success(FiscalHelpers.ToCompletion(tx));
    }

    /// <summary>
    /// Başarılı cihaz sonucuyla adisyonu kapatır (adisyon kapatma snapshot'ı); adisyon hazırlandıktan sonra
    /// değiştiyse ya da zaten kapandıysa sorun kontrol listesine düşer.
    /// </summary>
    private async Task<Result<FiscalCompletion>> WriteCloseAsync(
        FiscalTransaction tx,
        FiscalResult result,
        string? receiptProblem,
        IReadOnlyList<PaymentDto>? manualPayments,
        CancellationToken ct)
    {
        // Both the sale repository and the close service are needed here; _close is also used
        // without a null check by AppendToClosedSaleAsync.
        if (_sales is null || _close is null)
            return Result.Failure<FiscalCompletion>(Error.Unexpected("Adisyon kapatma bağımlılıkları yok."));

        var snapshot = FiscalJson.Deserialize<FiscalCloseSnapshot>(tx.Request);
        if (snapshot is null)
            return Result.Failure<FiscalCompletion>(Error.Unexpected("ÖKC adisyon snapshot'ı okunamadı."));

        // Same payment mapping as WriteSaleAsync, but against the close snapshot's own payment
        // list.
        var mapping = manualPayments is { Count: > 0 }
            ? FiscalPaymentMapper.FromManual(manualPayments, snapshot.Payments, tx.TotalKurus)
            : FiscalPaymentMapper.Map(result, snapshot.Payments, tx.TotalKurus, RequestedFiscalPayments(tx));
        var payments = mapping.Payments;
        var deviceKurus = mapping.DeviceTotalKurus;
        var paidKurus = payments.Sum(p => FiscalUnits.ToKurus(p.Amount));

        var problems = new List<string>();
        if (deviceKurus != tx.TotalKurus || paidKurus != tx.TotalKurus)
        {
            problems.Add($"Cihaz toplamı {FiscalUnits.FormatKurus(deviceKurus)} TL (ödeme {FiscalUnits.FormatKurus(paidKurus)} TL), " +
                         $"Pellenex toplamı {FiscalUnits.FormatKurus(tx.TotalKurus)} TL.");
        }
        if (receiptProblem is not null)
            problems.Add(receiptProblem);

        // Grup kimlikleri ödeme isteğindeki sıraya göre saklıdır; eşlenen her ödeme satırı kendi grubunu alır.
        FiscalGroupAllocationHook? groupHook = null;
        // The hook is built only when bill groups are wired and at least one snapshot payment has
        // a group. RequestIndexes gives, for each mapped payment, the index of the request payment
        // it matched, or null for a remainder. For example, indexes [0, null] with group ids [g1]
        // give per-payment [g1, null] and isRemainder [false, true]; an index past the group list
        // gets null.
        if (_billGroups is not null &&
            snapshot.PaymentBillGroupIds is { } groupIds &&
            groupIds.Any(g => g.HasValue))
        {
            var perPayment = mapping.RequestIndexes
                .Select(ix => ix is { } index && index < groupIds.Count ? groupIds[index] : null)
                .ToList();
            var isRemainder = mapping.RequestIndexes.Select(ix => ix is null).ToList();
            groupHook = new FiscalGroupAllocationHook(_billGroups, perPayment, isRemainder, _session.UserId, _clock, null);
        }

        // Same open-shift requirement as WriteSaleAsync.
        CashSession? shift = _session.UserId is { } userId
            ? await _cashSessions.GetOpenForPosAsync(userId, _session.BranchId, tx.TerminalId, true, ct).ConfigureAwait(false)
            : null;
        if (shift is null)
            return Result.Failure<FiscalCompletion>(Error.ShiftRequired());

        // The sale row is locked so concurrent payment writers on the same bill wait for this
        // write.
        var sale = await _sales.LockForUpdateAsync(snapshot.SaleId, ct).ConfigureAwait(false);
        if (sale is null)
            return Result.Failure<FiscalCompletion>(Error.NotFound("Adisyon"));

        var stamp = new FiscalStamp(
            tx.Id,
            result.ReceiptNo,
            receiptProblem is null ? result.ZNo : null,
            result.EkuNo,
            result.DeviceSerialNo ?? tx.DeviceSerialNo,
            result.DocumentUuid);

        // Only an open bill takes the payments as a settlement. Any other status appends them as
        // plain payment lines.
        if (sale.Status == SaleStatus.Open)
        {
            // The snapshot is treated as stale when the grand total in kuruş differs or anything
            // over half a kuruş is already paid. For example, a prepared 12000 against a current
            // 125.00 is 12500 and gets noted, but the payments are still applied.
            if (FiscalUnits.ToKurus(sale.GrandTotal) != snapshot.GrandTotalKurus || sale.PaidTotal > 0.005m)
            {
                problems.Add($"Adisyon ÖKC ödemesi hazırlandıktan sonra değişti (hazırlanan {FiscalUnits.FormatKurus(snapshot.GrandTotalKurus)} TL, " +
                             $"şimdi {sale.GrandTotal:0.00} TL, daha önce ödenen {sale.PaidTotal:0.00} TL).");
            }
            // Zero-value open groups are fetched only when a group hook exists; otherwise null is
            // passed.
            var openGroups = groupHook is null
                ? null
                : await FiscalBillGroupBinding.ZeroValueOpenGroupsAsync(_billGroups, sale.Id, ct).ConfigureAwait(false);
            var applied = await _close.ApplyPaymentsAsync(sale, shift, payments, groupHook, openGroups, false, ct, stamp).ConfigureAwait(false);
            if (applied.IsFailure)
                return Result.Failure<FiscalCompletion>(applied.Error);
            // Hook problems are collected after the payments are applied.
            if (groupHook is not null)
                problems.AddRange(groupHook.Problems);
            // A bill left unpaid stays open with the device payments recorded, and the shortfall
            // is noted.
            if (sale.Status != SaleStatus.Paid)
                problems.Add($"Adisyon tam ödenmedi (kalan {sale.GrandTotal - sale.PaidTotal:0.00} TL); açık kaldı, cihaz ödemeleri satışa yazıldı.");
        }
        else
        {
            await AppendToClosedSaleAsync(sale, shift, payments, problems, ct).ConfigureAwait(false);
        }

        return await FinishSaleWriteAsync(tx, result, sale.Id, problems, "ÖKC adisyon kapatma uyuşmazlığı", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Açık olmayan adisyona gelen cihaz ödemesini ödeme satırı olarak ekler ve nedenini sorunlara yazar.
    /// </summary>
    private async Task AppendToClosedSaleAsync(
        Sale sale,
        CashSession shift,
        IReadOnlyList<PaymentDto> payments,
        List<string> problems,
        CancellationToken ct)
    {
        // A Paid bill gets the payments appended with the flag set to true and a
        // duplicate-collection note. Any other non-open status gets them appended with the flag
        // set to false and a note asking for review. Callers have already checked that _close is
        // not null.
        if (sale.Status == SaleStatus.Paid)
        {
            await _close!.AppendDevicePaymentsAsync(sale, shift, payments, true, ct).ConfigureAwait(false);
            problems.Add("Adisyon cihaz ödemesi alınırken zaten kapanmıştı (mükerrer tahsilat); ödeme satırları eklendi, iade gerekebilir.");
        }
        else
        {
            await _close!.AppendDevicePaymentsAsync(sale, shift, payments, false, ct).ConfigureAwait(false);
            problems.Add($"Adisyon {sale.Status} durumda; cihaz ödemesi ödeme satırı olarak yazıldı (vardiya toplamına girer), adisyon belgesi değişmedi. " +
                         "İptal/iade edilmiş belgeye gelen tahsilatı inceleyip gerekirse iade edin.");
        }
    }

    /// <summary>
    /// Başarılı cihaz sonucunu adisyona kısmi ödeme olarak yazar; ödeme adisyonu kapatıyorsa fiş bilgisi de işlenir.
    /// </summary>
    private async Task<Result<FiscalCompletion>> WritePartialAsync(
        FiscalTransaction tx,
        FiscalResult result,
        string? receiptProblem,
        IReadOnlyList<PaymentDto>? manualPayments,
        CancellationToken ct)
    {
        // Same dependency guard as WriteCloseAsync.
        if (_sales is null || _close is null)
            return Result.Failure<FiscalCompletion>(Error.Unexpected("Adisyon kapatma bağımlılıkları yok."));

        // The partial snapshot carries the bill id, the prepared grand total, the amount paid
        // before, a ClosesSale flag and an optional single bill group.
        var snapshot = FiscalJson.Deserialize<FiscalPartialSnapshot>(tx.Request);
        if (snapshot is null)
            return Result.Failure<FiscalCompletion>(Error.Unexpected("ÖKC kısmi ödeme snapshot'ı okunamadı."));

        // Same manual-or-device payment mapping as the other writers, against the partial
        // snapshot's payments.
        var mapping = manualPayments is { Count: > 0 }
            ? FiscalPaymentMapper.FromManual(manualPayments, snapshot.Payments, tx.TotalKurus)
            : FiscalPaymentMapper.Map(result, snapshot.Payments, tx.TotalKurus, RequestedFiscalPayments(tx));
        var payments = mapping.Payments;
        var deviceKurus = mapping.DeviceTotalKurus;
        var paidKurus = payments.Sum(p => FiscalUnits.ToKurus(p.Amount));

        var problems = new List<string>();
        if (deviceKurus != tx.TotalKurus || paidKurus != tx.TotalKurus)
        {
            problems.Add($"Cihaz toplamı {FiscalUnits.FormatKurus(deviceKurus)} TL (ödeme {FiscalUnits.FormatKurus(paidKurus)} TL), " +
                         $"Pellenex toplamı {FiscalUnits.FormatKurus(tx.TotalKurus)} TL.");
        }
        if (receiptProblem is not null)
            problems.Add(receiptProblem);

        FiscalGroupAllocationHook? groupHook = null;
        // Every matched payment gets the snapshot's single group and remainder payments get none;
        // the group id is also passed as the hook's last argument.
        if (_billGroups is not null && snapshot.BillGroupId is { } groupId)
        {
            var perPayment = mapping.RequestIndexes
                .Select(ix => ix is null ? (Guid?)null : groupId)
                .ToList();
            var isRemainder = mapping.RequestIndexes.Select(ix => ix is null).ToList();
            groupHook = new FiscalGroupAllocationHook(_billGroups, perPayment, isRemainder, _session.UserId, _clock, groupId);
        }

        CashSession? shift = _session.UserId is { } userId
            ? await _cashSessions.GetOpenForPosAsync(userId, _session.BranchId, tx.TerminalId, true, ct).ConfigureAwait(false)
            : null;
        if (shift is null)
            return Result.Failure<FiscalCompletion>(Error.ShiftRequired());

        var sale = await _sales.LockForUpdateAsync(snapshot.SaleId, ct).ConfigureAwait(false);
        if (sale is null)
            return Result.Failure<FiscalCompletion>(Error.NotFound("Adisyon"));

        if (sale.Status == SaleStatus.Open)
        {
            // Staleness here compares both the grand total and the amount already paid, in kuruş,
            // with the values captured when the payment was prepared.
            if (FiscalUnits.ToKurus(sale.GrandTotal) != snapshot.GrandTotalKurus ||
                FiscalUnits.ToKurus(sale.PaidTotal) != snapshot.PaidBeforeKurus)
            {
                problems.Add($"Adisyon ÖKC ödemesi hazırlandıktan sonra değişti (hazırlanan toplam {FiscalUnits.FormatKurus(snapshot.GrandTotalKurus)} TL, " +
                             $"önceden ödenen {FiscalUnits.FormatKurus(snapshot.PaidBeforeKurus)} TL; şimdi {sale.GrandTotal:0.00} TL, ödenen {sale.PaidTotal:0.00} TL).");
            }
            // For example, with a grand total of 100.00, 60.00 paid and payments of 39.996, the
            // sum 99.996 is at least 99.995, so this payment closes the bill: the fiscal stamp is
            // attached and zero-value open groups are fetched. Otherwise no stamp is passed.
            var coversRemaining = sale.PaidTotal + payments.Sum(p => p.Amount) >= sale.GrandTotal - 0.005m;
            var stamp = coversRemaining
                ? new FiscalStamp(
                    tx.Id,
                    result.ReceiptNo,
                    receiptProblem is null ? result.ZNo : null,
                    result.EkuNo,
                    result.DeviceSerialNo ?? tx.DeviceSerialNo,
                    result.DocumentUuid)
                : null;
            var openGroups = coversRemaining
                ? await FiscalBillGroupBinding.ZeroValueOpenGroupsAsync(_billGroups, sale.Id, ct).ConfigureAwait(false)
                : null;
            var applied = await _close.ApplyPaymentsAsync(sale, shift, payments, groupHook, openGroups, false, ct, stamp).ConfigureAwait(false);
            if (applied.IsFailure)
                return Result.Failure<FiscalCompletion>(applied.Error);
            if (groupHook is not null)
                problems.AddRange(groupHook.Problems);
            // A shortfall is reported only when the snapshot says this payment was meant to close
            // the bill.
            if (snapshot.ClosesSale && sale.Status != SaleStatus.Paid)
                problems.Add($"Adisyon tam ödenmedi (kalan {sale.GrandTotal - sale.PaidTotal:0.00} TL); açık kaldı, cihaz ödemeleri satışa yazıldı.");
        }
        else
        {
            await AppendToClosedSaleAsync(sale, shift, payments, problems, ct).ConfigureAwait(false);
        }

        return await FinishSaleWriteAsync(tx, result, sale.Id, problems, "ÖKC kısmi ödeme uyuşmazlığı", ct).ConfigureAwait(false);
    }

    /// <summary>İşlemi satışa bağlar; sorun varsa NeedsAttention'a çeker ve sorunları Error'a yazar.</summary>
    private async Task<Result<FiscalCompletion>> FinishSaleWriteAsync(
        FiscalTransaction tx,
        FiscalResult result,
        Guid saleId,
        List<string> problems,
        string logTitle,
        CancellationToken ct)
    {
        // Shared tail for the bill writers. An empty problem list means Completed with no Error.
        // Otherwise problems are joined with spaces and a check request is added, so two problems
        // A and B become "A B Kontrol edin.".
        tx.SaleId = saleId;
        tx.Status = problems.Count == 0 ? DomainFiscalStatus.Completed : DomainFiscalStatus.NeedsAttention;
        tx.Error = problems.Count == 0 ? null : string.Join(" ", problems) + " Kontrol edin.";
        tx.Result = FiscalJson.Serialize(FiscalResultSanitizer.Sanitize(result));
        // BasketId is replaced only by a non-empty value from the result, and the serial only by a
        // non-null one.
        tx.BasketId = result.BasketId == Guid.Empty ? tx.BasketId : result.BasketId;
        tx.DeviceSerialNo = result.DeviceSerialNo ?? tx.DeviceSerialNo;
        tx.CompletedAtUtc = _clock.UtcNow;
        tx.UpdatedBy = _session.UserId;
        await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
        if (problems.Count > 0)
            _logger.LogWarning("{Title} {TransactionId}: {Problems}", logTitle, tx.Id, tx.Error);
        return Result.Success(FiscalHelpers.ToCompletion(tx));
    }

    /// <summary>Sonucun imzası Agent'ın kasaya atanmış imza anahtarıyla doğrulanır. Anahtar onay bekliyorsa
    /// ya da imza zorunluysa sonuç reddedilir; anahtar yoksa sonuç yönetici kararına bırakılır.</summary>
    private Error? CheckSignature(FiscalTransaction tx, FiscalDevice? device, FiscalResult result, out bool needsReview)
    {
        // Order of checks: an approved key must verify the result; otherwise a pending key rejects
        // it; otherwise the policy may require a signature; only then is needsReview set.
        needsReview = false;
        var key = device?.AgentPublicKey;
        if (!string.IsNullOrWhiteSpace(key))
        {
            // A valid signature passes. An invalid or missing signature is Forbidden, and the log
            // records a key fingerprint rather than the key itself.
            if (FiscalResultSigning.Verify(result, key))
                return null;
            _logger.LogWarning(
                "ÖKC sonucu imzası doğrulanamadı ({Reason}): işlem {TransactionId}, kasa {TerminalId}, anahtar {Fingerprint}.",
                string.IsNullOrWhiteSpace(result.Signature) ? "imza yok" : "imza geçersiz",
                tx.Id, tx.TerminalId, FiscalResultSigning.Fingerprint(key));
            return Error.Forbidden(SignatureInvalidMessage);
        }
        // A key that is still waiting for approval rejects the result even if it is signed,
        // because no approved key exists yet.
        if (!string.IsNullOrWhiteSpace(device?.AgentPublicKeyPending))
        {
            // Cihazın sonuç imzası anahtarı henüz onaylanmadı; yönetici ÖKC sayfasından onaylamalı.
            _logger.LogWarning(
                "ÖKC sonucu reddedildi: kasa {TerminalId} Agent imza anahtarı onay bekliyor ({Fingerprint}). İşlem {TransactionId}.",
                tx.TerminalId, FiscalResultSigning.Fingerprint(device.AgentPublicKeyPending), tx.Id);
            return Error.Forbidden(SignaturePendingApprovalMessage);
        }
        // With no key at all, the policy decides: a required signature rejects outright.
        if (_signaturePolicy.RequireAgentSignature)
        {
            _logger.LogWarning(
                "ÖKC sonucu reddedildi: kasada Agent imza anahtarı yok ve imza zorunlu. İşlem {TransactionId}.",
                tx.Id);
            return Error.Forbidden(SignatureMissingMessage);
        }

        _logger.LogWarning(
            "ÖKC imzasız sonucu kabul EDİLMEDİ, işlem yönetici kararına (NeedsAttention) bırakıldı (kasa {TerminalId} için Agent anahtarı yok; eski Agent?). İşlem {TransactionId}.",
            tx.TerminalId, tx.Id);
        // Otherwise the result is not rejected but flagged, so the caller parks it in
        // NeedsAttention without writing a sale.
        needsReview = true;
        return null;
    }

    /// <summary>Aynı sonucun tekrar gönderimi mi: imza dışı alanlar (Message/Signature/RawJson) hariç
    /// kanonik içerik karşılaştırılır; saklı sonuç manuel girildiyse yalnız fiş numarası karşılaştırılır.</summary>
    private static bool SameOutcome(FiscalResult stored, bool storedIsManual, FiscalResult incoming)
    {
        // Builds canonical bytes from a sanitized copy with Signature, Message and RawJson
        // cleared, so a resend that differs only in those fields counts as the same outcome.
        static byte[] Core(FiscalResult r) => FiscalResultSigning.CanonicalPayload(
                FiscalResultSanitizer.Sanitize(r) with { Signature = null, Message = null, RawJson = null });

        // A manually entered stored result is compared by receipt number only, ignoring leading
        // zeros: "0042" equals "42", and two missing numbers also count as equal.
        if (storedIsManual)
            return string.Equals(
                stored.ReceiptNo?.TrimStart('0'),
                incoming.ReceiptNo?.TrimStart('0'),
                StringComparison.Ordinal);
        return Core(stored).AsSpan().SequenceEqual(Core(incoming));
    }

    /// <summary>
    /// A Basket that fails JSON parsing yields null instead of an exception, so the mapper runs
    /// without requested payments.
    /// </summary>
    private static IReadOnlyList<FiscalBasketPayment>? RequestedFiscalPayments(FiscalTransaction tx)
    {
        try { return FiscalJson.Deserialize<FiscalBasket>(tx.Basket)?.RequestedPayments; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// İşlemi kendi transaction'ında NeedsAttention'a çeker ve sonucu saklar; işlem zaten bir satışa
    /// bağlıysa dokunmadan tamamlanmış hâlini döndürür.
    /// </summary>
    private async Task<Result<FiscalCompletion>> MarkNeedsAttentionAsync(
        Guid transactionId,
        FiscalResult result,
        string reason,
        Guid? manualResultBy,
        CancellationToken ct,
        string? resultSource = null)
    {
        try
        {
            // Runs in its own unit of work and locks the row again, because the caller has already
            // rolled back its own.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            var tx = await _transactions.LockForUpdateAsync(transactionId, ct).ConfigureAwait(false);
            if (tx is null)
                return await RollbackWith(Result.Failure<FiscalCompletion>(Error.NotFound("ÖKC işlemi")), ct).ConfigureAwait(false);
            // If another caller linked a sale in the meantime, its completion is returned without
            // changes.
            if (tx.SaleId is not null)
                return await RollbackWith(Result.Success(FiscalHelpers.ToCompletion(tx)), ct).ConfigureAwait(false);

            tx.Status = DomainFiscalStatus.NeedsAttention;
            tx.Result = FiscalJson.Serialize(FiscalResultSanitizer.Sanitize(result));
            // ManualResultBy is overwritten even when null, while ResultSource is kept unless one
            // is supplied.
            tx.ManualResultBy = manualResultBy;
            if (resultSource is not null)
                tx.ResultSource = resultSource;
            // The reason is trimmed and given a final period before being embedded, so
            // "beklenmeyen sunucu hatası" becomes "beklenmeyen sunucu hatası.".
            var trimmed = reason.Trim();
            if (!trimmed.EndsWith('.'))
                trimmed += ".";
            tx.Error = $"Cihaz ödemeyi aldı ama satış yazılamadı: {trimmed} Sorunu giderip \"Yeniden ilet\" ile tamamlayın.";
            tx.UpdatedBy = _session.UserId;
            await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogWarning("ÖKC işlemi {TransactionId} NeedsAttention: {Reason}", transactionId, reason);
            return Result.Success(FiscalHelpers.ToCompletion(tx));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ÖKC işlemi {TransactionId} NeedsAttention olarak işaretlenemedi.", transactionId);
            // If even parking fails, the rollback runs with CancellationToken.None and the caller
            // gets an Unexpected error that points to the server log.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<FiscalCompletion>(Error.Unexpected(
                "Cihaz ödemeyi aldı ama kayıt yazılamadı; ayrıntı sunucu logunda."));
        }
    }

    /// <summary>
    /// Helper for guard exits: it rolls back the open unit of work and then passes the given result
    /// through unchanged.
    /// </summary>
    private async Task<Result<FiscalCompletion>> RollbackWith(
        Result<FiscalCompletion> value,
        CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return value;
    }
}
