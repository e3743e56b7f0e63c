/*
 * Closes cash shifts in three ways and computes the warnings shown before a close. Each public
 * method opens a unit of work at ReadCommitted, rolls it back on every rejection, and commits only
 * after all writes. Mutating methods log unexpected exceptions and return a generic failure
 * instead of throwing. A manual close checks access, closed state, open fiscal transactions and
 * branch warnings. It requires a note when the variance is large, then stores counted cash,
 * expected cash and variance, and records a CloseCount movement. An automatic close stores
 * expected cash without a count, which CountLaterAsync can fill in later. BuildSummary assembles
 * the returned summary in all three paths.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Cash;

/// <summary>Vardiya kapatır: kasa sayımı ve beklenen nakit özeti.</summary>
public sealed class CloseShiftService
{
    /// <summary>
    /// Kapanış uyarıları varken açık onay gerektiğinde döndürülen hata kodu.
    /// </summary>
    public const string ConfirmationRequiredCode = "shift_close_confirmation_required";

    /// <summary>Sayım girilmeden beklenen tutarın kabul edildiği durumda CashSessions.Note'a yazılan metin.</summary>
    public const string AssumedNote = "Sayım girilmedi, beklenen tutar kabul edildi";

    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ICashMovementRepository _movements;
    private readonly IReportingRepository _reporting;
    private readonly IUserRepository _users;
    private readonly ITerminalRepository _terminals;
    private readonly IShiftCloseCheckRepository _checks;
    private readonly IClock _clock;
    private readonly ILogger<CloseShiftService> _logger;
    /// <summary>
    /// These three dependencies are optional. When the node or branch repository is null, the
    /// hub-branch restriction in CountLaterAsync is skipped; when the fiscal repository is null,
    /// the open-fiscal-transaction block is skipped in both close paths.
    /// </summary>
    private readonly ISyncNodeInfo? _node;
    private readonly IBranchRepository? _branches;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;

    public CloseShiftService(
        IUnitOfWork uow,
        ICashSessionRepository sessions,
        ICashMovementRepository movements,
        IReportingRepository reporting,
        IUserRepository users,
        ITerminalRepository terminals,
        IShiftCloseCheckRepository checks,
        IClock clock,
        ILogger<CloseShiftService> logger,
        ISyncNodeInfo? node = null,
        IBranchRepository? branches = null,
        IFiscalTransactionRepository? fiscalTransactions = null)
    {
        _uow = uow;
        _sessions = sessions;
        _movements = movements;
        _reporting = reporting;
        _users = users;
        _terminals = terminals;
        _checks = checks;
        _clock = clock;
        _logger = logger;
        _node = node;
        _branches = branches;
        _fiscalTransactions = fiscalTransactions;
    }

    /// <summary>
    /// Vardiyanın kapanış öncesi uyarılarını hesaplar (kapatmaz).
    /// </summary>
    public async Task<Result<ShiftCloseWarningsDto>> GetWarningsAsync(Guid sessionId, CancellationToken ct = default)
    {
        // The method only reads and always rolls back. It checks that the session exists but not
        // whether it is still open, and the warnings come from the session's whole branch, not
        // from the session alone.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var session = await _sessions.GetByIdAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
                return Result.Failure<ShiftCloseWarningsDto>(Error.NotFound($"Vardiya {sessionId}"));

            var check = await _checks.GetAsync(session.BranchId, ct).ConfigureAwait(false);
            return Result.Success(ShiftCloseWarningsDto.From(check));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Vardiyayı kapatır ve yalnız özet sonucunu döndürür.</summary>
    public async Task<Result<ShiftSummaryDto>> ExecuteAsync(Guid sessionId, decimal closingCashCounted, string? note, bool acknowledgeWarnings = false, CancellationToken ct = default)
        => (await CloseAsync(sessionId, closingCashCounted, note, acknowledgeWarnings, ct, null).ConfigureAwait(false)).Result;

    /// <summary>
    /// Öz-servis "vardiyamı kapat" yolu için erişim kısıtını taşır (bkz. <see cref="Pellenex.Application.Services.Reporting.ShiftAccess"/>):
    /// caller'ın başkasının vardiyasını kapatmaya kalkması engellenir. <paramref name="access"/> verilmezse
    /// erişim denetimi yapılmaz.
    /// </summary>
    public async Task<CloseShiftAttempt> CloseAsync(Guid sessionId, decimal closingCashCounted, string? note, bool acknowledgeWarnings = false, CancellationToken ct = default,
        ShiftAccess? access = null)
    {
        // Warnings start empty, so rejections that happen before the branch check return no
        // warnings.
        var warnings = ShiftCloseWarningsDto.None;
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A null result is reported as not found. A session that is already closed is still
            // rejected by the ClosedAtUtc check below and by TryCloseAsync.
            var session = await _sessions.LockOpenForUpdateAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.NotFound($"Vardiya {sessionId}")), warnings);
            }

            // Access is checked only when a ShiftAccess is passed in; ExecuteAsync never passes
            // one.
            if (access is not null && !access.CanRead(session.CashierId, session.TerminalId))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.Forbidden("Yalnız kendi vardiyanızın ya da kasanızın vardiyasının özetini görebilirsiniz.")), warnings);
            }

            if (session.ClosedAtUtc is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.Conflict("Vardiya zaten kapalı")), warnings);
            }

            // Kasada tamamlanmamış ÖKC işlemi varken vardiya kapatılmaz.
            if (_fiscalTransactions is not null)
            {
                // Open fiscal transactions on the session's terminal block the close before
                // warnings are looked at, so acknowledging warnings cannot get past this rule.
                var openFiscal = await _fiscalTransactions.ListOpenByTerminalAsync(session.TerminalId, ct).ConfigureAwait(false);
                if (openFiscal.Count > 0)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.Conflict(
                        $"Bu kasada tamamlanmamış {openFiscal.Count} yazar kasa (ÖKC) işlemi var; vardiyayı kapatmadan önce işlemleri tamamlayın veya iptal edin.")), warnings);
                }
            }

            var check = await _checks.GetAsync(session.BranchId, ct).ConfigureAwait(false);
            // Warnings are assigned here, so every later failure, including an exception, returns
            // them with the result.
            warnings = ShiftCloseWarningsDto.From(check);
            // Uyarı varsa kapanış ancak açık onayla (acknowledgeWarnings) yapılır.
            if (warnings.HasWarnings && !acknowledgeWarnings)
            {
                // The transaction is rolled back before logging. The caller is expected to show
                // the warnings and call again with acknowledgeWarnings set to true.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Vardiya kapanışı onay bekliyor: {SessionId}, {Warnings}", session.Id, warnings.ToLogSummary());
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(new Error(
                    ConfirmationRequiredCode,
                    "Vardiya kapanışından önce kontrol edilmesi gereken uyarılar var; kapatmak için açık onay gerekli.",
                    null)), warnings);
            }

            var agg = await _reporting.GetShiftAggregateAsync(sessionId, ct).ConfigureAwait(false);
            // For example, with expected 350.00 and counted 348.50 the variance is -1.50; its
            // absolute value is at least 1.00, so a note is required. With counted 349.20 the
            // variance is -0.80 and no note is needed.
            decimal expected = agg.ExpectedCash(session.OpeningCash);
            decimal variance = closingCashCounted - expected;

            // Fark 1,00 ve üzerindeyse açıklama zorunlu.
            if (Math.Abs(variance) >= 1.00m && string.IsNullOrWhiteSpace(note))
            {
                // A note made only of whitespace counts as missing here.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.Validation("Kasa farkı için açıklama girin.")), warnings);
            }

            var now = _clock.UtcNow;
            session.ClosedAtUtc = now;
            session.ClosingCashCounted = closingCashCounted;
            session.ExpectedCash = expected;
            session.Variance = variance;
            // A null note keeps the stored Note, while an empty string replaces it.
            if (note != null) session.Note = note;

            if (warnings.HasWarnings)
            {
                // Onaylanan kapanış: hangi uyarılarla kapandığı vardiya kaydına ve log'a işlenir.
                var warningNote = warnings.ToNote();
                // The warning text is appended after any note with a space, so the session record
                // shows which warnings were acknowledged.
                session.Note = string.IsNullOrWhiteSpace(session.Note) ? warningNote : $"{session.Note} {warningNote}";
            }

            // A false result means the session was closed by a concurrent request after it was
            // read, which is reported as a conflict.
            if (!await _sessions.TryCloseAsync(session, ct).ConfigureAwait(false))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.Conflict("Vardiya kapanışı çakıştı; vardiya zaten kapatılmış.")), warnings);
            }

            // The counted amount is recorded as a CloseCount movement in TRY, with the same
            // timestamp as ClosedAtUtc and inside the same transaction.
            await _movements.InsertAsync(new CashMovement
            {
                CashSessionId = session.Id,
                BranchId = session.BranchId,
                Type = CashMovementType.CloseCount,
                Amount = closingCashCounted,
                Currency = "TRY",
                OccurredAtUtc = now,
                Reason = "Vardiya kapanış sayımı"
            }, ct).ConfigureAwait(false);

            // A missing cashier or terminal does not fail the close; the summary then gets an
            // empty name or code.
            var cashier = await _users.GetByIdAsync(session.CashierId, ct).ConfigureAwait(false);
            var terminal = await _terminals.GetByIdAsync(session.TerminalId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The summary is built after the commit and uses the ExpectedCash just stored on the
            // session.
            var summary = BuildSummary(session, agg, cashier?.FullName ?? "", terminal?.Code ?? "");
            if (warnings.HasWarnings)
                _logger.LogWarning("Vardiya uyarılar onaylanarak kapatıldı: {SessionId}, {Warnings}", session.Id, warnings.ToLogSummary());
            _logger.LogInformation("Vardiya kapatıldı: {SessionId}, beklenen {Exp}, sayım {Cnt}, fark {Var}", session.Id, expected, closingCashCounted, variance);
            return new CloseShiftAttempt(Result.Success(summary), warnings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vardiya kapatılırken hata: {SessionId}", sessionId);
            // CancellationToken.None lets the rollback run even when the request token is already
            // cancelled. The exception is swallowed and a generic failure is returned.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return new CloseShiftAttempt(Result.Failure<ShiftSummaryDto>(Error.UnexpectedGeneric()), warnings);
        }
    }

    /// <summary>
    /// Vardiyayı otomatik kapatır: aynı "beklenen nakit" hesabı yapılır, ama sayım yapılmadı
    /// (ClosingCashCounted NULL, Variance NULL, AutoClosed=1). Kasada tamamlanmamış ÖKC işlemi varsa
    /// kapanış ertelenir.
    /// </summary>
    public async Task<Result<ShiftSummaryDto>> AutoCloseAsync(Guid sessionId, string reason, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Unlike the manual close, this path has no access check, no warnings confirmation and
            // no note requirement.
            var session = await _sessions.LockOpenForUpdateAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.NotFound($"Vardiya {sessionId}"));
            }
            if (session.ClosedAtUtc is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.Conflict("Vardiya zaten kapalı"));
            }

            // Otomatik yol da kasada tamamlanmamış ÖKC işlemi varken kapatmaz — bkz. CloseAsync'daki aynı denetim.
            if (_fiscalTransactions is not null)
            {
                var openFiscal = await _fiscalTransactions.ListOpenByTerminalAsync(session.TerminalId, ct).ConfigureAwait(false);
                if (openFiscal.Count > 0)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ShiftSummaryDto>(Error.Conflict(
                        $"Kasada tamamlanmamış {openFiscal.Count} ÖKC işlemi var; otomatik kapanış ertelendi."));
                }
            }

            var agg = await _reporting.GetShiftAggregateAsync(sessionId, ct).ConfigureAwait(false);
            // CountLaterAsync later accepts a session only in exactly this state: closed,
            // AutoClosed set and no counted cash.
            session.ClosedAtUtc = _clock.UtcNow;
            session.ExpectedCash = agg.ExpectedCash(session.OpeningCash);
            session.ClosingCashCounted = null;          // sayım yapılmadı — bilerek boş bırakılıyor
            session.Variance = null;
            session.AutoClosed = true;
            var autoNote = $"Otomatik kapandı ({reason}), sayım yapılmadı.";
            // The automatic note is appended to any existing note rather than replacing it.
            session.Note = string.IsNullOrWhiteSpace(session.Note) ? autoNote : $"{session.Note} {autoNote}";

            // As in the manual close, false means another request closed the session first.
            if (!await _sessions.TryCloseAsync(session, ct).ConfigureAwait(false))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.Conflict("Vardiya zaten kapalı"));
            }

            // No CloseCount movement is written here; CountLaterAsync writes one when the count is
            // entered.
            var cashier = await _users.GetByIdAsync(session.CashierId, ct).ConfigureAwait(false);
            var terminal = await _terminals.GetByIdAsync(session.TerminalId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogWarning("Vardiya otomatik kapatıldı: {SessionId} ({Reason}), beklenen {Exp}", session.Id, reason, session.ExpectedCash);
            return Result.Success(BuildSummary(session, agg, cashier?.FullName ?? "", terminal?.Code ?? ""));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vardiya otomatik kapatılırken hata: {SessionId}", sessionId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ShiftSummaryDto>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Otomatik kapatılan vardiyaya sayım sonradan girilir; sonuçtaki <see cref="ShiftSummaryDto"/> artık
    /// sayımı dolu bir vardiya olarak döner. İdempotent değil — sayımı zaten dolu olan vardiya reddedilir.
    /// Merkezde (Hub) yalnız varsayılan şubenin vardiyası için girilebilir.
    /// </summary>
    /// <param name="acceptExpected">true → "sayım yapılmadı, beklenen tutar kabul edilsin" yolu: sayım olarak
    /// o anki beklenen tutar (CountAssumed=1) kaydedilir, farkı da 0'dır. <paramref name="countedCash"/>
    /// bu durumda null olmalıdır; ikisi birlikte verilirse doğrulama hatası döner.</param>
    public async Task<Result<ShiftSummaryDto>> CountLaterAsync(Guid sessionId, decimal? countedCash, CancellationToken ct = default, bool acceptExpected = false)
    {
        // Exactly one of acceptExpected and countedCash must be given; both present or both
        // missing is a validation error.
        if (acceptExpected && countedCash is not null)
            return Result.Failure<ShiftSummaryDto>(Error.Validation("Sayım tutarı ile beklenen tutarı kabul etme birlikte gönderilemez."));
        if (!acceptExpected && countedCash is null)
            return Result.Failure<ShiftSummaryDto>(Error.Validation("Sayılan tutarı girin."));
        // When countedCash is null the lifted comparison is false, so the accept-expected path
        // passes this check.
        if (countedCash < 0)
            return Result.Failure<ShiftSummaryDto>(Error.Validation("Sayılan tutar negatif olamaz"));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The session is read without LockOpenForUpdateAsync, so a concurrent second count is
            // stopped only by TryRecordLateCountAsync returning false.
            var session = await _sessions.GetByIdAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.NotFound($"Vardiya {sessionId}"));
            }
            // Manually closed sessions are rejected because they already have counted cash, and a
            // second late count is rejected for the same reason.
            if (session.AutoClosed != true || session.ClosedAtUtc is null || session.ClosingCashCounted is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.Conflict("Bu vardiya için sonradan sayım girilemez."));
            }

            // Merkezde (Hub) yalnız varsayılan şubenin vardiyasına sonradan sayım girilir; şube vardiyasının sayımı şubede girilir.
            if (_node?.Role == SyncNodeRole.Hub && _branches is not null)
            {
                // This restriction applies only on a Hub node that has a branch repository. If no
                // default branch exists, every late count is rejected there.
                var defaultBranch = await _branches.GetDefaultAsync(ct).ConfigureAwait(false);
                if (defaultBranch is null || session.BranchId != defaultBranch.Id)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ShiftSummaryDto>(Error.Conflict("Şube vardiyasının sayımı şubede girilir."));
                }
            }

            var agg = await _reporting.GetShiftAggregateAsync(sessionId, ct).ConfigureAwait(false);
            // A stored ExpectedCash from the automatic close is preferred, so movements recorded
            // afterwards do not shift it; the value is recomputed only when it is null.
            var expected = session.ExpectedCash ?? agg.ExpectedCash(session.OpeningCash);
            var now = _clock.UtcNow;

            // With acceptExpected, counted equals expected and the variance is 0. Otherwise, for
            // example, expected 420.00 and counted 400.00 give a variance of -20.00.
            if (acceptExpected)
                countedCash = expected; // "beklenen tutar kabul edildi": sayım = beklenen, fark 0, not sabit metin olarak yazilir

            var counted = countedCash!.Value; // burada countedCash hiçbir zaman null değil — yukarıdaki guard'larla garanti edildi
            var variance = counted - expected;
            string? newNote = null;
            if (acceptExpected)
                newNote = string.IsNullOrWhiteSpace(session.Note) ? AssumedNote : $"{session.Note} {AssumedNote}";

            // False means the count was already recorded or the session no longer qualifies, and
            // the transaction is rolled back.
            if (!await _sessions.TryRecordLateCountAsync(sessionId, counted, expected, variance, now, ct, acceptExpected, newNote).ConfigureAwait(false))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ShiftSummaryDto>(Error.Conflict("Bu vardiya için sonradan sayım girilemez."));
            }

            // This is the CloseCount movement that the automatic close left out; its reason text
            // shows which path was taken.
            await _movements.InsertAsync(new CashMovement
            {
                CashSessionId = session.Id,
                BranchId = session.BranchId,
                Type = CashMovementType.CloseCount,
                Amount = counted,
                Currency = "TRY",
                OccurredAtUtc = now,
                Reason = acceptExpected ? "Sayım girilmedi, beklenen kabul edildi" : "Sonradan kapanış sayımı",
            }, ct).ConfigureAwait(false);

            // In-memory tutarlılık — sonuçtaki ShiftSummaryDto doğru değerle dönsün diye.
            session.ClosingCashCounted = counted;
            // These fields mirror what TryRecordLateCountAsync wrote, so BuildSummary reports the
            // new count, variance and note without reading them again.
            session.CountAssumed = acceptExpected;
            if (newNote is not null) session.Note = newNote;
            session.ExpectedCash = expected;
            session.Variance = variance;
            session.CountedLaterAtUtc = now;

            var cashier = await _users.GetByIdAsync(session.CashierId, ct).ConfigureAwait(false);
            var terminal = await _terminals.GetByIdAsync(session.TerminalId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Vardiya sayımı sonradan girildi: {SessionId}, sayım {Cnt}, fark {Var}", session.Id, counted, variance);
            return Result.Success(BuildSummary(session, agg, cashier?.FullName ?? "", terminal?.Code ?? ""));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sonradan sayım yazılırken hata: {SessionId}", sessionId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ShiftSummaryDto>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Expected cash comes from the stored value, or is recomputed from the aggregate when none is
    /// stored. Only CountedLaterAtUtc is re-tagged as UTC; the other timestamps pass through
    /// unchanged, and foreign cash lines are mapped through GetEndOfDayReportService.ToForeignDto.
    /// </summary>
    internal static ShiftSummaryDto BuildSummary(CashSession s, ShiftAggregate agg, string cashierName, string terminalCode)
    {
        var expected = s.ExpectedCash ?? agg.ExpectedCash(s.OpeningCash);
        return new ShiftSummaryDto(
            s.Id, s.CashierId, cashierName, terminalCode,
            s.OpenedAtUtc, s.ClosedAtUtc,
            s.OpeningCash,
            agg.SalesCount, agg.RefundCount,
            agg.TotalRevenue, agg.CashAmount, agg.CardAmount, agg.CreditAmount, agg.RefundAmount,
            expected,
            s.ClosingCashCounted, s.Variance,
            s.Note,
            OtherAmount: agg.OtherAmount,
            AutoClosed: s.AutoClosed,
            CountedLaterAtUtc: s.CountedLaterAtUtc is { } cl ? DateTime.SpecifyKind(cl, DateTimeKind.Utc) : null,
            CashInAmount: agg.CashInAmount,
            CashOutAmount: agg.CashOutAmount,
            CustomerCollectionCash: agg.CustomerCollectionCash,
            CustomerCollectionCard: agg.CustomerCollectionCard,
            CashTipAmount: agg.CashTipAmount,
            CardTipAmount: agg.CardTipAmount,
            ForeignCash: agg.ForeignCash.Select(GetEndOfDayReportService.ToForeignDto).ToList(),
            GiftCardLoadCash: agg.GiftCardLoadCash,
            GiftCardLoadCard: agg.GiftCardLoadCard,
            GiftCardSpent: agg.GiftCardSpent);
    }
}
