/*
 * Runs gift card operations (batch printing, activation and top-up, lookup, ledger listing,
 * cancellation, blocking and reporting) inside a unit-of-work transaction. RunAsync opens writes
 * and commits them only on success; ReadAsync opens reads and always rolls them back.
 * Card-changing calls fetch the card through LockAsync, check its status, and send any balance
 * increase through LoadCoreAsync. LoadCoreAsync writes the card, a ledger entry and, for cash, a
 * cash movement against the current shift. Activation and top-up ask ReplayAsync first, so a
 * repeated request id returns the card's current state instead of loading twice.
 */
using System.Data.Common;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.GiftCards;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.GiftCards;

/// <summary>Hediye kartı: seri basımı, tanımlama/yükleme, sorgu, iptal, blok, rapor. Benzersizlik ihlali çakışma olarak döner.</summary>
public sealed class GiftCardService
{
    /// <summary>
    /// Upper bound for Count in CreateBatchAsync; the validation message quotes it.
    /// </summary>
    public const int MaxBatchCards = 5000;
    /// <summary>Sabit tutarlı olmayan seride yönetici yetkisi olmadan tanımlama denenince dönen mesaj.</summary>
    public const string ManualAmountMessage = "Bu seri sabit tutarlı değil; tutarı yönetici belirler.";
    /// <summary>
    /// Ceiling for every single amount: a batch's fixed amount, a manual activation amount and each
    /// load in LoadCoreAsync.
    /// </summary>
    public const decimal MaxAmount = 100_000m;

    private readonly IUnitOfWork _uow;
    private readonly IGiftCardRepository _cards;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ICashMovementRepository _cashMovements;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<GiftCardService> _logger;
    /// <summary>
    /// Optional; it is passed as-is to CurrentShift.FindAsync when locating the open shift, even
    /// when null.
    /// </summary>
    private readonly ITerminalRepository? _terminals;

    public GiftCardService(IUnitOfWork uow, IGiftCardRepository cards, ICashSessionRepository cashSessions,
        ICashMovementRepository cashMovements, IPosSession session, IClock clock, ILogger<GiftCardService> logger,
        ITerminalRepository? terminals = null)
    {
        _uow = uow;
        _cards = cards;
        _cashSessions = cashSessions;
        _cashMovements = cashMovements;
        _session = session;
        _clock = clock;
        _logger = logger;
        _terminals = terminals;
    }

    public Task<Result<GiftCardBatchCreated>> CreateBatchAsync(CreateGiftCardBatchInput input, CancellationToken ct = default) =>
        RunAsync<GiftCardBatchCreated>(async () =>
        {
            // A null name becomes an empty string, so it fails the length check below instead of
            // throwing.
            var name = input.Name?.Trim() ?? "";
            if (name.Length is < 1 or > 80)
                return Error.Validation("Seri adı 1-80 karakter olmalı.");
            if (input.Count is < 1 or > MaxBatchCards)
                return Error.Validation($"Kart adedi 1 ile {MaxBatchCards} arasında olmalı.");
            // An amount with more than two decimals fails because rounding changes it; for example
            // 12.345 rounds to 12.34, which differs, so it is rejected.
            if (input.FixedAmount is { } fa && (fa <= 0 || fa > MaxAmount || decimal.Round(fa, 2) != fa))
                return Error.Validation("Sabit tutar geçersiz.");
            var now = _clock.UtcNow;
            if (input.ExpiresAtUtc is { } ex && ex <= now)
                return Error.Validation("Son kullanma tarihi geçmişte olamaz.");

            // The same user id is stamped on the batch and on every card as both creator and
            // updater.
            var userId = _session.UserId;
            var batch = new GiftCardBatch
            {
                Id = Guid.NewGuid(), Name = name, CardCount = input.Count, FixedAmount = input.FixedAmount,
                ExpiresAtUtc = input.ExpiresAtUtc, Design = string.IsNullOrWhiteSpace(input.DesignJson) ? null : input.DesignJson,
                CreatedBy = userId, UpdatedBy = userId
            };
            // The batch row and all card rows are written in one transaction, so if number
            // generation fails below, RunAsync rolls back the batch too.
            await _cards.InsertBatchAsync(batch, ct).ConfigureAwait(false);

            // Counts only the cards the repository reports as inserted, not the rows that were
            // built.
            var created = 0;
            // At most five rounds; each round generates only the shortfall. For example, with
            // Count 100, if the first round inserts 97, the second builds 3 new rows.
            for (var round = 0; round < 5 && created < input.Count; round++)
            {
                var need = input.Count - created;
                // Deduplicates numbers only within this round; numbers from earlier rounds are not
                // in this set.
                var numbers = new HashSet<string>(StringComparer.Ordinal);
                var rows = new List<GiftCard>(need);
                while (rows.Count < need)
                {
                    var number = GiftCardNumbers.Generate();
                    if (!numbers.Add(number)) continue; // partiyi baştan tutmadan ayıkla, çakışma havuzu küçük
                    rows.Add(new GiftCard
                    {
                        Id = Guid.NewGuid(), BatchId = batch.Id, Number = number, Status = "Printed",
                        ExpiresAtUtc = batch.ExpiresAtUtc, CreatedBy = userId, UpdatedBy = userId
                    });
                }
                // Adds only the count the repository returns, so any rows it does not insert are
                // regenerated in the next round.
                created += await _cards.InsertCardsIgnoreConflictAsync(rows, ct).ConfigureAwait(false);
            }
            // Still short after five rounds: the error makes RunAsync roll back everything,
            // including the batch row.
            if (created != input.Count)
                return Error.Unexpected("Kart numaraları üretilemedi, tekrar deneyin.");
            return new GiftCardBatchCreated(batch.Id, created);
        });

    /// <summary>
    /// Read-only; the transaction opened by ReadAsync is rolled back after the query.
    /// </summary>
    public Task<IReadOnlyList<GiftCardBatchRow>> ListBatchesAsync(CancellationToken ct = default) =>
        ReadAsync(() => _cards.ListBatchesAsync(ct));

    public async Task<Result<(GiftCardBatch Batch, IReadOnlyList<GiftCard> Cards)>> GetBatchCardsAsync(Guid batchId, CancellationToken ct = default)
    {
        // A nullable tuple is used so that a missing batch (null) can be told apart from a batch
        // with no cards.
        var result = await ReadAsync<(GiftCardBatch Batch, IReadOnlyList<GiftCard> Cards)?>(async () =>
        {
            var batch = await _cards.GetBatchAsync(batchId, ct).ConfigureAwait(false);
            return batch == null ? null : (batch, await _cards.ListCardsByBatchAsync(batchId, ct).ConfigureAwait(false));
        }).ConfigureAwait(false);
        // Both parts are returned only when the batch exists; otherwise the result is NotFound.
        return result == null ? Result.Failure<(GiftCardBatch, IReadOnlyList<GiftCard>)>(Error.NotFound("Seri"))
            : Result.Success(result.Value);
    }

    /// <summary>Seri iptali: serideki basılı kartlar iptal edilir, seri iptal durumuna geçer.</summary>
    public Task<Result<int>> CancelBatchAsync(Guid batchId, string reason, CancellationToken ct = default) =>
        RunAsync<int>(async () =>
        {
            // The reason is required and is stored trimmed on every card cancelled by this call.
            if (string.IsNullOrWhiteSpace(reason)) return Error.Validation("İptal gerekçesi zorunludur.");
            // Fetched through the for-update variant because the batch row is modified below.
            var batch = await _cards.GetBatchForUpdateAsync(batchId, ct).ConfigureAwait(false);
            if (batch == null) return Error.NotFound("Seri");
            var now = _clock.UtcNow;
            // The returned count of cancelled cards becomes the result value.
            var count = await _cards.CancelPrintedInBatchAsync(batchId, reason.Trim(), now, _session.UserId, ct).ConfigureAwait(false);
            // The batch is marked Cancelled whatever its previous status was.
            batch.Status = "Cancelled";
            batch.UpdatedBy = _session.UserId;
            await _cards.UpdateBatchAsync(batch, ct).ConfigureAwait(false);
            return count;
        });

    public async Task<Result<GiftCardInfo>> LookupAsync(string number, CancellationToken ct = default)
    {
        // Normalize returns null for input it cannot accept, which is reported before any database
        // access.
        var normalized = GiftCardNumbers.Normalize(number);
        if (normalized == null)
            return Result.Failure<GiftCardInfo>(Error.Validation("Geçerli bir hediye kartı numarası okutulmalı."));
        var info = await ReadAsync(async () =>
        {
            var card = await _cards.GetByNumberAsync(normalized, ct).ConfigureAwait(false);
            return card == null ? null : await ToInfoAsync(card, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
        // An unknown number is reported as a validation error, not NotFound, the same as in the
        // write operations.
        return info == null ? Result.Failure<GiftCardInfo>(Error.Validation("Hediye kartı bulunamadı."))
            : Result.Success(info);
    }

    public Task<Result<IReadOnlyList<GiftCardLedgerView>>> LedgerAsync(string number, int limit, CancellationToken ct = default) =>
        RunReadAsync<IReadOnlyList<GiftCardLedgerView>>(async () =>
        {
            var normalized = GiftCardNumbers.Normalize(number);
            if (normalized == null)
                return Error.Validation("Geçerli bir hediye kartı numarası okutulmalı.");
            var card = await _cards.GetByNumberAsync(normalized, ct).ConfigureAwait(false);
            if (card == null) return Error.Validation("Hediye kartı bulunamadı.");
            // The limit is clamped to 1..500; for example 0 becomes 1 and 2000 becomes 500.
            var rows = await _cards.ListLedgerAsync(card.Id, Math.Clamp(limit, 1, 500), ct).ConfigureAwait(false);
            return rows.Select(r => new GiftCardLedgerView(r.CreatedAtUtc, r.EntryType, r.Amount, r.BalanceAfter, r.SaleId, r.LoadMethod, r.Reason)).ToList();
        });

    /// <summary>Tanımlama: basılı kart etkinleşir ve ilk bakiye yüklenir. Sabit tutarlı seride tutar serinin tutarıdır; değilse yönetici yetkisi gerekir.</summary>
    public Task<Result<GiftCardInfo>> ActivateAsync(string number, decimal? amount, string loadMethod,
        bool allowManualAmount, Guid? requestId, CancellationToken ct = default) =>
        RunAsync<GiftCardInfo>(async () =>
        {
            // Runs before the card is fetched, so a retried request returns current card info
            // without a second load.
            if (await ReplayAsync(requestId, number, ct).ConfigureAwait(false) is { } replay) return replay;
            var card = await LockAsync(number, ct).ConfigureAwait(false);
            if (card == null) return Error.Validation("Hediye kartı bulunamadı.");
            // Only Printed cards can be activated; any other status is refused here.
            if (card.Status != "Printed") return Error.Validation("Hediye kartı zaten tanımlı.");
            // The batch must exist and be Active; a cancelled batch blocks activation of its
            // remaining cards.
            var batch = await _cards.GetBatchAsync(card.BatchId, ct).ConfigureAwait(false);
            if (batch == null || batch.Status != "Active")
                return Error.Validation("Kartın serisi iptal edilmiş.");
            // The amount is settled before the expiry check, so an amount error is reported ahead
            // of an expiry error.
            var resolved = ResolveActivationAmount(batch, amount, allowManualAmount);
            if (resolved.IsFailure) return resolved.Error;
            var now = _clock.UtcNow;
            if (card.IsExpired(now)) return Error.Validation("Hediye kartının süresi dolmuş.");
            // activate=true makes LoadCoreAsync set the card Active, stamp ActivatedAtUtc and bind
            // the card to the current branch.
            var load = await LoadCoreAsync(card, resolved.Value, loadMethod, requestId, "Tanımlama", true, ct).ConfigureAwait(false);
            return load.IsFailure ? load.Error : await ToInfoAsync(card, ct).ConfigureAwait(false);
        });

    /// <summary>Yeniden yükleme: etkin ya da basılı kart. Bloklu/iptal/süresi dolmuş reddedilir.</summary>
    public Task<Result<GiftCardInfo>> TopUpAsync(string number, decimal amount, string loadMethod, Guid? requestId, CancellationToken ct = default) =>
        RunAsync<GiftCardInfo>(async () =>
        {
            // The replay check guards top-ups the same way as activation.
            if (await ReplayAsync(requestId, number, ct).ConfigureAwait(false) is { } replay) return replay;
            var card = await LockAsync(number, ct).ConfigureAwait(false);
            if (card == null) return Error.Validation("Hediye kartı bulunamadı.");
            var now = _clock.UtcNow;
            // A Printed card is activated by its first top-up, after the same batch and expiry
            // checks as ActivateAsync.
            if (card.Status == "Printed")
            {
                var batch = await _cards.GetBatchAsync(card.BatchId, ct).ConfigureAwait(false);
                if (batch == null || batch.Status != "Active")
                    return Error.Validation("Kartın serisi iptal edilmiş.");
                if (card.IsExpired(now)) return Error.Validation("Hediye kartının süresi dolmuş.");
                // A fixed batch only accepts exactly its amount; for a batch fixed at 250.00, a
                // request for 200 is refused.
                if (batch.FixedAmount is { } fixedAmount && fixedAmount != amount)
                    return Error.Validation($"Bu serinin tutarı sabit: {fixedAmount:0.00}.");
                // Amount range and decimal places are checked in LoadCoreAsync, which also
                // activates the card here.
                var load = await LoadCoreAsync(card, amount, loadMethod, requestId, "Tanımlama", true, ct).ConfigureAwait(false);
                return load.IsFailure ? load.Error : await ToInfoAsync(card, ct).ConfigureAwait(false);
            }
            // Cancelled and Blocked are refused by name; any other status goes on to the expiry
            // check and the load.
            if (card.Status == "Cancelled") return Error.Validation("Hediye kartı iptal edilmiş.");
            if (card.Status == "Blocked") return Error.Validation("Hediye kartı bloklu.");
            if (card.IsExpired(now)) return Error.Validation("Hediye kartının süresi dolmuş.");
            // activate=false keeps the card's status, activation time and branch unchanged and
            // only adds to the balance.
            var topUp = await LoadCoreAsync(card, amount, loadMethod, requestId, "Yükleme", false, ct).ConfigureAwait(false);
            return topUp.IsFailure ? topUp.Error : await ToInfoAsync(card, ct).ConfigureAwait(false);
        });

    /// <summary>İptal: kalan bakiye defterde düşülüp sıfırlanır.</summary>
    public Task<Result<GiftCardInfo>> CancelAsync(string number, string reason, CancellationToken ct = default) =>
        RunAsync<GiftCardInfo>(async () =>
        {
            // The reason is required and is stored trimmed on both the ledger entry and the card.
            if (string.IsNullOrWhiteSpace(reason)) return Error.Validation("İptal gerekçesi zorunludur.");
            var card = await LockAsync(number, ct).ConfigureAwait(false);
            if (card == null) return Error.Validation("Hediye kartı bulunamadı.");
            // Only an already cancelled card is refused, so Printed, Active and Blocked cards can
            // all be cancelled.
            if (card.Status == "Cancelled") return Error.Validation("Hediye kartı iptal edilmiş.");
            var now = _clock.UtcNow;
            // A ledger line is written only when there is money to write off; a zero-balance card
            // is cancelled with no ledger entry.
            if (card.Balance > 0)
            {
                // The entry records the removed balance as a negative amount; for example, a
                // balance of 75.50 gives Amount -75.50 and BalanceAfter 0.
                await _cards.InsertLedgerAsync(new GiftCardLedgerEntry
                {
                    CardId = card.Id, EntryType = "Cancel", Amount = -card.Balance, BalanceAfter = 0,
                    BranchId = _session.BranchId, Reason = reason.Trim(), CreatedBy = _session.UserId, UpdatedBy = _session.UserId,
                    CreatedAtUtc = now
                }, ct).ConfigureAwait(false);
                card.Balance = 0;
            }
            // The card's status, time and reason are saved in one update after the balance is
            // zeroed.
            card.Status = "Cancelled";
            card.CancelledAtUtc = now;
            card.CancelReason = reason.Trim();
            card.UpdatedBy = _session.UserId;
            await _cards.UpdateCardAsync(card, ct).ConfigureAwait(false);
            return await ToInfoAsync(card, ct).ConfigureAwait(false);
        });

    public Task<Result<GiftCardInfo>> SetBlockedAsync(string number, bool block, string reason, CancellationToken ct = default) =>
        RunAsync<GiftCardInfo>(async () =>
        {
            // A reason is required only when blocking; unblocking accepts an empty reason.
            if (block && string.IsNullOrWhiteSpace(reason)) return Error.Validation("Bloklama gerekçesi zorunludur.");
            var card = await LockAsync(number, ct).ConfigureAwait(false);
            if (card == null) return Error.Validation("Hediye kartı bulunamadı.");
            if (block)
            {
                // Blocking is allowed only from Active, and unblocking only from Blocked, which
                // always returns the card to Active.
                if (card.Status != "Active") return Error.Validation("Yalnız etkin kart bloklanabilir.");
                card.Status = "Blocked";
            }
            else
            {
                if (card.Status != "Blocked") return Error.Validation("Kart bloklu değil.");
                card.Status = "Active";
            }
            card.UpdatedBy = _session.UserId;
            await _cards.UpdateCardAsync(card, ct).ConfigureAwait(false);
            // The reason is written only to the log, not to the card.
            _logger.LogInformation("Hediye kartı {Op}: {Id} gerekçe {Reason}", block ? "bloklandı" : "blok kalktı", card.Id, reason);
            return await ToInfoAsync(card, ct).ConfigureAwait(false);
        });

    public Task<Result<GiftCardReportRow>> ReportAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) =>
        RunReadAsync<GiftCardReportRow>(async () =>
        {
            // An empty or reversed range is rejected; toUtc must be strictly later than fromUtc.
            if (toUtc <= fromUtc) return Error.Validation("Tarih aralığı geçersiz.");
            // The current clock time is passed along with the range.
            return await _cards.ReportAsync(fromUtc, toUtc, null, _clock.UtcNow, ct).ConfigureAwait(false);
        });

    // ---- Yardımcılar ----

    private static Result<decimal> ResolveActivationAmount(GiftCardBatch batch, decimal? requested, bool allowManual)
    {
        // With a fixed batch, a missing requested amount is allowed and the fixed amount is used
        // instead.
        if (batch.FixedAmount is { } fixedAmount)
        {
            if (requested is { } r && r != fixedAmount)
                return Result.Failure<decimal>(Error.Validation($"Bu serinin tutarı sabit: {fixedAmount:0.00}."));
            return Result.Success(fixedAmount);
        }
        // A batch without a fixed amount needs the manual-amount permission; without it, the
        // result is Forbidden carrying ManualAmountMessage.
        if (!allowManual)
            return Result.Failure<decimal>(Error.Forbidden(ManualAmountMessage));
        // A manual amount must be given, positive, at most MaxAmount and have at most two
        // decimals.
        if (requested is not { } manual || manual <= 0 || manual > MaxAmount || decimal.Round(manual, 2) != manual)
            return Result.Failure<decimal>(Error.Validation("Yükleme tutarı geçersiz."));
        return Result.Success(manual);
    }

    /// <summary>
    /// Returns null for an unusable number as well as for an unknown one, so callers report both as
    /// card not found.
    /// </summary>
    private async Task<GiftCard?> LockAsync(string number, CancellationToken ct)
    {
        var normalized = GiftCardNumbers.Normalize(number);
        return normalized == null ? null : await _cards.GetByNumberForUpdateAsync(normalized, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every check comes before the first change to the card, so a refused load leaves the card
    /// object and the database untouched.
    /// </summary>
    private async Task<Result> LoadCoreAsync(GiftCard card, decimal amount, string loadMethod, Guid? requestId, string reason, bool activate, CancellationToken ct)
    {
        // This is the only amount check on the top-up path; on the activation path it repeats
        // ResolveActivationAmount's rules.
        if (amount <= 0 || amount > MaxAmount || decimal.Round(amount, 2) != amount)
            return Result.Failure(Error.Validation("Yükleme tutarı geçersiz."));
        if (!GiftCardLoadMethods.IsValid(loadMethod))
            return Result.Failure(Error.Validation("Tahsilat şekli Cash ya da Card olmalı."));
        // A load needs a signed-in user, whose id is stamped on every row written below.
        if (_session.UserId is not { } userId)
            return Result.Failure(Error.Validation("Aktif kasiyer yok"));
        // A card with no branch yet is accepted anywhere; once activated it is bound to that
        // branch and refused in other branches.
        if (card.BranchId is { } cardBranch && cardBranch != _session.BranchId)
            return Result.Failure(Error.Validation("Hediye kartı bu şubede geçerli değil."));
        // The ledger entry and any cash movement are tied to the current shift, so a load without
        // an open shift is refused.
        var shift = await CurrentShift.FindAsync(_cashSessions, _terminals, _session, false, ct).ConfigureAwait(false);
        if (shift == null) return Result.Failure(Error.ShiftRequired());
        var now = _clock.UtcNow;
        // The balance is raised before the rows are written, so the ledger's BalanceAfter holds
        // the new value; for example, 40 plus a load of 60 is recorded as 100.
        card.Balance += amount;
        if (activate)
        {
            card.Status = "Active";
            card.ActivatedAtUtc = now;
            card.BranchId = _session.BranchId;
        }
        card.UpdatedBy = userId;
        // The card row is saved first, then the ledger entry carrying the request id that
        // ReplayAsync later looks up.
        await _cards.UpdateCardAsync(card, ct).ConfigureAwait(false);
        await _cards.InsertLedgerAsync(new GiftCardLedgerEntry
        {
            CardId = card.Id, EntryType = "Load", Amount = amount, BalanceAfter = card.Balance,
            CashSessionId = shift.Id, BranchId = _session.BranchId, LoadMethod = loadMethod, Reason = reason,
            RequestId = requestId, CreatedBy = userId, UpdatedBy = userId, CreatedAtUtc = now
        }, ct).ConfigureAwait(false);
        // Nakit tahsilat kasaya girer; kart şekli elden para alınmadığı için kasa hareketi üretmez.
        if (loadMethod == "Cash")
            await _cashMovements.InsertAsync(new CashMovement
            {
                CashSessionId = shift.Id, BranchId = _session.BranchId, Type = CashMovementType.In, Amount = amount,
                Currency = "TRY", OccurredAtUtc = now, Reason = "Hediye kartı yüklemesi", Category = "GiftCardLoad",
                CreatedBy = userId
            }, ct).ConfigureAwait(false);
        // The caller builds the returned card info from the card object changed here.
        return Result.Success();
    }

    /// <summary>Aynı istek kimliği aynı kartla tekrar gelirse kartın güncel durumu döner; başka kartla gelirse çakışma döner.</summary>
    private async Task<ResultOrError<GiftCardInfo>?> ReplayAsync(Guid? requestId, string number, CancellationToken ct)
    {
        // No request id, no ledger entry with that id, or a vanished card all return null, meaning
        // the caller goes ahead as a new request.
        if (requestId is not { } id) return null;
        var entry = await _cards.GetLedgerByRequestAsync(id, ct).ConfigureAwait(false);
        if (entry == null) return null;
        var card = await _cards.GetByIdAsync(entry.CardId, ct).ConfigureAwait(false);
        if (card == null) return null;
        // The same id arriving with a different card number is a conflict rather than a replay.
        if (GiftCardNumbers.Normalize(number) != card.Number)
            return (ResultOrError<GiftCardInfo>)Error.Conflict("Bu istek kimliği başka bir kartla zaten kullanıldı.");
        // The card's current state is returned as a success; nothing is written.
        return (ResultOrError<GiftCardInfo>)await ToInfoAsync(card, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the display record; a missing batch gives an empty batch name and no fixed amount.
    /// </summary>
    private async Task<GiftCardInfo> ToInfoAsync(GiftCard card, CancellationToken ct)
    {
        var batch = await _cards.GetBatchAsync(card.BatchId, ct).ConfigureAwait(false);
        var now = _clock.UtcNow;
        // A card is reported as spendable only if the payment check finds no problem for the
        // current branch and its balance is above zero.
        var spendableNow = GiftCardPaymentHooks.CheckSpendable(card, now, _session.BranchId) is null && card.Balance > 0;
        return new GiftCardInfo(card.Id, card.Number, card.Status, card.Balance, card.ExpiresAtUtc, card.IsExpired(now),
            card.BatchId, batch?.Name ?? "", batch?.FixedAmount, card.ActivatedAtUtc, card.CancelReason, spendableNow);
    }

    /// <summary>
    /// Every read runs inside a transaction that is always rolled back, even on success or an
    /// exception.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<Task<T>> work)
    {
        await _uow.BeginAsync().ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); }
        finally { await _uow.RollbackAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Turns the work's value-or-error into a Result after the read transaction has been rolled
    /// back.
    /// </summary>
    private async Task<Result<T>> RunReadAsync<T>(Func<Task<ResultOrError<T>>> work)
    {
        var outcome = await ReadAsync(work).ConfigureAwait(false);
        return outcome.ToResult();
    }

    /// <summary>
    /// The write wrapper: begin, run the work, then commit only when the work returns a value.
    /// </summary>
    private async Task<Result<T>> RunAsync<T>(Func<Task<ResultOrError<T>>> work)
    {
        try
        {
            await _uow.BeginAsync().ConfigureAwait(false);
            var outcome = await work().ConfigureAwait(false);
            // A business error from the work rolls back every write it made, such as a batch row
            // or a ledger entry.
            if (outcome.IsError)
            {
                await _uow.RollbackAsync().ConfigureAwait(false);
                return Result.Failure<T>(outcome.Error);
            }
            await _uow.CommitAsync().ConfigureAwait(false);
            return Result.Success(outcome.Value);
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // Aynı numara/istek başka bir işlemce yazıldı: yarış kaybı, sistem hatası değil.
            await _uow.RollbackAsync().ConfigureAwait(false);
            // SQLSTATE 23505 is the standard unique-violation code; a duplicate write is rolled
            // back and reported as a conflict.
            return Result.Failure<T>(Error.Conflict("Aynı işlem tekrar gönderildi, kart durumunu kontrol edin."));
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details, while the caller receives only a
            // generic error.
            _logger.LogError(ex, "Hediye kartı işlemi başarısız");
            await _uow.RollbackAsync().ConfigureAwait(false);
            return Result.Failure<T>(Error.UnexpectedGeneric());
        }
    }
}
