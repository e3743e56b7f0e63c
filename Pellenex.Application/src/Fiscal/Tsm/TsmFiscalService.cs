using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>
/// The TÜGEM (TSM) driver: pushes POS baskets to the tax minder as cloud orders, imports the finalized
/// result back, and answers cashier Cancel before clerk Onay. Lease ownership makes a live worker
/// tick and a cashier coroutine mutually exclusive; slow TSM I/O happens with no transaction open
/// (one short write transaction per claim and one per update).
/// </summary>
public sealed class TsmFiscalService
{
    /// <summary>
    /// Upper bound on how long a worker tick or a cashier cancel holds a row. If a release write
    /// fails, the row becomes claimable again only after this lapses.
    /// </summary>
    public static readonly TimeSpan LeaseDuration = TimeSpan.FromSeconds(45);

    /// <summary>Cashier Cancel found the order on the device ("Cihazda işlemde") — the one truthful answer.</summary>
    public const string InDeviceMessage = "Cihazda işlemde; vazgeçmeyi cihazdan yapın.";

    public const string UnreachableMessage = "TSM'ye ulaşılamadı; işlem iptal edilmedi (sipariş cihazda kalabilir). Bağlantıyı kontrol edip tekrar deneyin.";
    public const string BusyMessage = "Sipariş şu an TSM ile eşitleniyor (gönderiliyor/sorgulanıyor); birkaç saniye sonra tekrar deneyin.";
    public const string SettingsMissingMessage = "TSM ayarları eksik: Yönetim › ÖKC ekranından TSM e-posta/parola ve bu kasanın cihaz sicil no'sunu girin.";

    private readonly IUnitOfWork _uow;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly IFiscalTsmRepository _tsm;
    private readonly ITsmClient _client;
    private readonly ITsmSecretProtector _protector;
    private readonly TsmOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<TsmFiscalService> _logger;

    public TsmFiscalService(
        IUnitOfWork uow, IFiscalTransactionRepository transactions, IFiscalTsmRepository tsm,
        ITsmClient client, ITsmSecretProtector protector, TsmOptions options, IClock clock,
        ILogger<TsmFiscalService> logger)
    {
        _uow = uow;
        _transactions = transactions;
        _tsm = tsm;
        _client = client;
        _protector = protector;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Reads the clock on every access, so two uses in one call, such as "Now" and "Now +
    /// PollInterval", can differ slightly.
    /// </summary>
    private DateTime Now => _clock.UtcNow;

    public async Task<TsmCredentials?> LoadCredentialsAsync(Guid branchId, CancellationToken ct)
    {
        var read = await FiscalHelpers.ReadAsync(_uow, async () => Result.Success(await _tsm.GetSettingsAsync(branchId, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        return ToCredentials(read.Value);
    }

    internal TsmCredentials? ToCredentials(TsmBranchSettingsRow? row)
    {
        // Null credentials mean "settings missing" to every caller. Submits then retry after at
        // least 30 s instead of calling TSM.
        if (row is null || string.IsNullOrWhiteSpace(row.Email) || string.IsNullOrWhiteSpace(row.PasswordProtected))
            return null;

        var password = _protector.Unprotect(row.PasswordProtected);
        // A stored password that unprotects to an empty string is treated the same as no password.
        return password.Length > 0 ? new TsmCredentials(_options.BaseUrl, row.Email.Trim(), password) : null;
    }

    /// <summary>CSN + match id of the POS terminal's device, validated at sale time (deployment rides the DTO).</summary>
    internal async Task<Result<TsmPrepareTarget>> ResolveTargetAsync(Guid terminalId, Guid branchId, CancellationToken ct)
    {
        var settings = await _tsm.GetSettingsAsync(branchId, ct).ConfigureAwait(false);
        if (settings is null || string.IsNullOrWhiteSpace(settings.Email) || string.IsNullOrWhiteSpace(settings.PasswordProtected))
            return Result.Failure<TsmPrepareTarget>(Error.Validation(SettingsMissingMessage));

        var terminal = await _tsm.GetTerminalAsync(terminalId, ct).ConfigureAwait(false);
        // && binds tighter than ||, so this reads: no terminal, or a single-device terminal
        // without a CSN. A branch-wide terminal may have no CSN.
        if (terminal is null || !terminal.AllDevices && string.IsNullOrWhiteSpace(terminal.Csn))
            return Result.Failure<TsmPrepareTarget>(Error.Validation(SettingsMissingMessage));

        // Branch-wide delivery needs an eStore match id: the orders endpoints filter by csn OR matchId.
        // Without one, the "Bağlantıyı test et" step has to run first.
        if (terminal.AllDevices && string.IsNullOrWhiteSpace(terminal.MatchId))
        {
            return Result.Failure<TsmPrepareTarget>(Error.Validation(
                "Şubedeki tüm cihazlara gönderim için TSM eşleşmesi gerekli: Yönetim › ÖKC'de \"Bağlantıyı test et\"i çalıştırın."));
        }

        // A blank CSN becomes null, which only branch-wide terminals can reach here.
        return Result.Success(new TsmPrepareTarget(
            string.IsNullOrWhiteSpace(terminal.Csn) ? null : terminal.Csn!.Trim(),
            terminal.AllDevices,
            terminal.MatchId));
    }

    internal Task<int> NextOrderNoAsync(CancellationToken ct) => _tsm.NextOrderNoAsync(ct);

    // ============================== submit ==============================

    /// <summary>
    /// Worker step: claim a due submitting transaction, create its TSM order, then persist the binding
    /// with its own lease transition. A failed binding write must never release the same claim into
    /// another immediate submit that would bind a second order to the same transaction. Instead, on
    /// binding failure the just-created order is deleted first (best-effort compensation), and the
    /// claim is released.
    /// </summary>
    public async Task SubmitAsync(Guid transactionId, CancellationToken ct = default)
    {
        try
        {
            var tx = await LeaseAsync(transactionId, requirePending: true, ct).ConfigureAwait(false);
            // Null means the row is held by someone else, is not due, or is no longer pending; the
            // claim write failing also ends up here.
            if (tx is null || tx.TsmOrderId is not null)
            {
                // Another worker tick already bound an order while we waited: leave the transaction to the
                // sync phase, but release this claim so it is visible as free instead of trusting the lease.
                if (tx is not null)
                    await ReleaseAsync(tx, status: null, tx.TsmPollErrors ?? 0, Now, setError: false, error: null, ct).ConfigureAwait(false);
                return;
            }

            await SubmitLeasedAsync(tx, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Swallowed so one transaction cannot stop the worker. Any claim still held lapses
            // after LeaseDuration.
            _logger.LogError(ex, "TSM gönderimi başarısız: {TransactionId} (işçi yeniden dener).", transactionId);
        }
    }

    internal async Task SubmitLeasedAsync(FiscalTransaction tx, CancellationToken ct)
    {
        // Submit failures share the poll error counter, so the backoff keeps growing across submit
        // and poll phases.
        var errors = tx.TsmPollErrors ?? 0;

        var creds = await LoadCredentialsAsync(tx.BranchId, ct).ConfigureAwait(false);
        var target = await ReadTerminalAsync(tx.TerminalId, ct).ConfigureAwait(false);
        if (creds is null || target is null)
        {
            // The 30 s floor wins over the early backoff steps. Example: with a 3 s poll interval
            // and errors = 1, the computed 3 s becomes 30 s.
            await ReleaseAsync(tx, null, errors + 1, Backoff(errors + 1, TsmOutcome.Unavailable, TimeSpan.FromSeconds(30)),
                true, SettingsMissingMessage, ct).ConfigureAwait(false);
            return;
        }

        // Crash / failed-binding recovery: a previous attempt may have created the order remotely but died
        // before saving the returned id. Before re-sending, look the order up by (point-of-sale no +
        // name) so a success is recovered instead of leaking a duplicate TSM order. FindOrdersAsync is
        // a list GET, safe to re-run.
        if (tx.TsmAttempts is > 0)
        {
            var recovered = await RecoverAsync(creds, tx, target, ct).ConfigureAwait(false);
            // A failed lookup is retried later rather than treated as absent, because re-sending
            // could create a second order.
            if (!recovered.IsOk)
            {
                await ReleaseAsync(tx, null, errors + 1, Backoff(errors + 1, recovered.Outcome),
                    true, Describe(recovered.Outcome, recovered.Error), ct).ConfigureAwait(false);
                return;
            }

            if (recovered.Value is { } existing)
            {
                var status = TsmOrderStatuses.Normalize(existing.Status) ?? "OPEN";
                await BindAsync(tx, existing.Id, status, ct).ConfigureAwait(false);
                _logger.LogWarning("TSM işlemi {TransactionId}: kayıp addOrder yanıtı kurtarıldı, sipariş {OrderId} ({Status}).",
                    tx.Id, existing.Id, status);
                return;
            }
        }

        var basket = FiscalJson.Deserialize<FiscalBasket>(tx.Basket);
        var built = basket is null
            ? Result.Failure<TsmNewOrder>(Error.Unexpected("ÖKC sepeti okunamadı."))
            : TsmOrderMapper.Build(basket, tx.TsmOrderName ?? $"Satış {tx.TsmOrderNo}", tx.TsmOrderNo.GetValueOrDefault(),
                target.MatchId, target.Csn, target.AllDevices);
        // Release with errors unchanged and no error text, because FailAsync has already recorded
        // the terminal status.
        if (built.IsFailure)
        {
            // Not representable in TSM (e.g. >6-digit price): no retry will ever fix it — fail the cashier.
            await FailAsync(tx.Id, "TSM'ye gönderilmedi: " + built.Error.Message, ct).ConfigureAwait(false);
            await ReleaseAsync(tx, null, errors, Now, false, null, ct).ConfigureAwait(false);
            return;
        }

        // Record the gönderim tick BEFORE the non-idempotent addOrder call so the next tick
        // recovers (FindOrdersAsync, above) instead of re-creating.
        await FiscalHelpers.WriteAsync(_uow, _logger, "TSM gönderim sayacı", async () =>
        {
            await _tsm.MarkSubmitAttemptAsync(tx.Id, Now, ct).ConfigureAwait(false);
            return Result.Success(true);
        }, ct).ConfigureAwait(false);

        var added = await _client.AddOrderAsync(creds, built.Value, ct).ConfigureAwait(false);
        switch (added.Outcome)
        {
            case TsmOutcome.Ok:
                await BindAsync(tx, added.Value.Id, TsmOrderStatuses.Normalize(added.Value.Status) ?? "OPEN", ct).ConfigureAwait(false);
                _logger.LogInformation("TSM siparişi oluştu: işlem {TransactionId} → {OrderId} (no {No}, '{Name}').",
                    tx.Id, added.Value.Id, tx.TsmOrderNo, tx.TsmOrderName);
                break;

            // A rejection is final: the transaction is failed and no retry is scheduled.
            case TsmOutcome.Rejected:
                await FailAsync(tx.Id, "TSM siparişi reddetti: " + added.Error, ct).ConfigureAwait(false);
                await ReleaseAsync(tx, null, errors, Now, false, null, ct).ConfigureAwait(false);
                _logger.LogWarning("TSM siparişi reddedildi: {TransactionId} ({Error}).", tx.Id, added.Error);
                break;

            // Every other outcome (unreachable, auth failure, rate limit and the like) is retried
            // with backoff, and the reason is shown to the cashier.
            default:
                await ReleaseAsync(tx, null, errors + 1, Backoff(errors + 1, added.Outcome), true, Describe(added.Outcome, added.Error), ct).ConfigureAwait(false);
                _logger.LogWarning("TSM gönderimi ertelendi: {TransactionId} ({Outcome} {Error}).", tx.Id, added.Outcome, added.Error);
                break;
        }
    }

    /// <summary>
    /// Persist the binding (order id + status) as its own transition. If the write fails or the
    /// transaction is no longer pending at write time, the newly created remote order would be
    /// untracked and orphaned on the device; in that case delete it (best-effort compensation) and
    /// release the claim.
    /// </summary>
    private async Task BindAsync(FiscalTransaction tx, string orderId, string status, CancellationToken ct)
    {
        // SetOrderAsync returns false when the row no longer accepts a binding. The first poll is
        // then scheduled one poll interval out.
        var bound = await FiscalHelpers.WriteAsync(_uow, _logger, "TSM sipariş bağlama", async () => Result.Success(
            await _tsm.SetOrderAsync(tx.Id, orderId, status, Now, Now + _options.PollInterval, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        if (bound.IsSuccess && bound.Value)
        {
            // A successful bind resets the error counter, so polling starts again at the shortest
            // backoff.
            await ReleaseAsync(tx, status, 0, Now + _options.PollInterval, false, null, ct).ConfigureAwait(false);
            return;
        }

        // The row was already terminal/transitioned (or the write failed): the order we just created on
        // TSM has no live transaction to attach to, so remove it.
        _logger.LogWarning("TSM işlemi {TransactionId} artık bekleyen değil; oluşan sipariş {OrderId} siliniyor (telafi).", tx.Id, orderId);
        // Credentials are re-read here. If they are gone, the delete is skipped and the remote
        // order stays. The delete result is not checked.
        var creds = await LoadCredentialsAsync(tx.BranchId, ct).ConfigureAwait(false);
        if (creds is not null)
            await _client.DeleteOrderAsync(creds, orderId, ct).ConfigureAwait(false);

        await ReleaseAsync(tx, null, 0, Now, false, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The order for this transaction on the point of sale by (request no + name) across the statuses a
    /// fresh submit could have landed in, created within the attempt window. A list failure must NOT
    /// read as "nothing there" — the caller retries.
    /// </summary>
    internal async Task<TsmResponse<TsmOrder?>> RecoverAsync(TsmCredentials creds, FiscalTransaction tx, TsmTerminalRow target, CancellationToken ct)
    {
        // A transaction without an order number has nothing to search by and is reported as "no
        // order found".
        if (tx.TsmOrderNo is not { } no)
            return TsmResponse<TsmOrder?>.Success(null, 200);

        // Only one of csn and matchId is ever sent: csn for single-device terminals, matchId for
        // branch-wide ones.
        var csn = target.AllDevices ? null : target.Csn;
        // Orders created more than 5 minutes before the transaction are ignored. An unset
        // CreatedAtUtc disables the window, and orders without a creation time always pass.
        var since = tx.CreatedAtUtc != default ? tx.CreatedAtUtc.AddMinutes(-5) : DateTime.MinValue;
        // Searched in this order, and the first match wins. The returned Status is the filter that
        // found it, not the value in the listed order.
        foreach (var status in new[] { "OPEN", "LOCKED", "CLOSED" })
        {
            // Branch-wide deployments are read through the eStore match id (csn and matchId are
            // mutually exclusive filters) — the ALL DEVICES recovery path.
            var found = await _client.FindOrdersAsync(creds, csn, csn is null ? target.MatchId : null, no, status, ct).ConfigureAwait(false);
            // One failed list call aborts the whole search, so a partial scan is never reported as
            // "not found".
            if (!found.IsOk)
                return found.As<TsmOrder?>();

            // Names are compared ordinally, so case differences do not match.
            if (found.Value.FirstOrDefault(o => string.Equals(o.Name, tx.TsmOrderName, StringComparison.Ordinal)
                                                && (o.CreatedAtUtc is null || o.CreatedAtUtc >= since)) is { } match)
                return TsmResponse<TsmOrder?>.Success(match with { Status = status }, 200);
        }

        return TsmResponse<TsmOrder?>.Success(null, 200);
    }

    // ============================== cancel ==============================

    /// <summary>
    /// Cashier Cancel path — runs INSIDE the request, so it must be quick: ONE delete attempt, no
    /// retries. The lease makes it mutually exclusive with the sync worker; the verdict is REPLIED
    /// (never saved as an error status).
    /// </summary>
    public async Task<Result<FiscalCompletion>> CancelAsync(FiscalTransaction tx, Guid? userId, CancellationToken ct = default)
    {
        // Repeating a cancel on an already cancelled or failed transaction returns its completion
        // instead of an error.
        if (tx.Status is FiscalTransactionStatus.Cancelled or FiscalTransactionStatus.Error)
            return Result.Success(FiscalHelpers.ToCompletion(tx));
        if (tx.SaleId is not null)
            return Result.Failure<FiscalCompletion>(Error.Conflict("Bu ÖKC işlemi satışa dönüştü; iptal edilemez. Satışı iade/iptal edin."));
        if (tx.Status != FiscalTransactionStatus.Pending)
            return Result.Failure<FiscalCompletion>(Error.Conflict("Bu işlemin sonucu belirsiz; cihazı kontrol edip yönetici kapatmalı."));

        // Holding the lease keeps the worker from submitting or binding while the cashier's
        // request decides. A null here means the row is busy.
        var leased = await LeaseAsync(tx.Id, requirePending: true, ct).ConfigureAwait(false);
        if (leased is null)
            return Result.Failure<FiscalCompletion>(Error.Conflict(BusyMessage));

        // Persist what this attempt learned (TSM transition). `finally` releases on every path.
        string? releaseStatus = null;
        try
        {
            var orderId = leased.TsmOrderId;
            string status;

            // ---- 1. Determine the device-side state (one verifying GET). ----
            if (orderId is null)
            {
                // Returning here still goes through finally, so the lease is released.
                if (leased.TsmAttempts is null or 0)
                {
                    // The order was never submitted to TSM: cancel locally, nothing can happen on a device.
                    return await CancelInDbAsync(tx.Id, userId, "Kasiyer POS'ta vazgeçti (sipariş TSM'ye gönderilmemişti).", ct).ConfigureAwait(false);
                }
            }

            var creds = await LoadCredentialsAsync(leased.BranchId, ct).ConfigureAwait(false);
            var target = await ReadTerminalAsync(leased.TerminalId, ct).ConfigureAwait(false);
            if (creds is null || target is null)
                return Result.Failure<FiscalCompletion>(Error.Unavailable(SettingsMissingMessage));

            var csn = target.AllDevices ? null : target.Csn;

            if (orderId is null)
            {
                // The worker crashed between addOrder and SetOrder: find the order (no + name, all
                // statuses) — or, if addOrder never landed, decide now that no device can hold a sale
                // (the lease, not a claimed millisecond, is the exclusion).
                var recovered = await RecoverAsync(creds, leased, target, ct).ConfigureAwait(false);
                // Unreachable is not the same as absent: the transaction is left pending and
                // nothing is cancelled locally.
                if (!recovered.IsOk)
                    return Result.Failure<FiscalCompletion>(Error.Unavailable(UnreachableMessage));
                // Nothing matched, and the held lease keeps a worker from creating an order now,
                // so a local cancel cannot leave a sale on a device.
                if (recovered.Value is null)
                    return await CancelInDbAsync(tx.Id, userId, "Kasiyer POS'ta vazgeçti (TSM'de sipariş oluşmamıştı).", ct).ConfigureAwait(false);

                orderId = recovered.Value.Id;
                var bindStatus = TsmOrderStatuses.Normalize(recovered.Value.Status) ?? "OPEN";
                // The next poll is set to Now so the worker picks the binding up immediately. The
                // write result is not checked before the status is used.
                await FiscalHelpers.WriteAsync(_uow, _logger, "TSM sipariş bağlama", async () => Result.Success(
                    await _tsm.SetOrderAsync(tx.Id, orderId, bindStatus, Now, Now, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
                status = bindStatus;
            }
            else
            {
                var read = await _client.GetOrderAsync(creds, orderId, target.AllDevices ? null : target.Csn, ct).ConfigureAwait(false);
                if (read.Outcome == TsmOutcome.NotFound)
                    return Result.Failure<FiscalCompletion>(Error.Conflict("TSM'de sipariş bulunamadı; cihazı kontrol edin (işlem kontrol listesine düşecek)."));
                if (!read.IsOk)
                    return Result.Failure<FiscalCompletion>(Error.Unavailable(UnreachableMessage));

                status = TsmOrderStatuses.Normalize(read.Value.Status) ?? "OPEN";
            }

            releaseStatus = status;
            // LOCKED or CLOSED means the device has the order, so only the device can cancel it.
            if (status != "OPEN")
                return Result.Failure<FiscalCompletion>(Error.Conflict(InDeviceMessage));

            // ---- 2. SINGLE delete attempt — never blind-retry. ----
            var deleted = await _client.DeleteOrderAsync(creds, orderId, ct).ConfigureAwait(false);
            switch (deleted.Outcome)
            {
                case TsmOutcome.Ok:
                    // Cleared because CancelInDbAsync moves the row to Cancelled, and no TSM
                    // status should be written back.
                    releaseStatus = null;
                    _logger.LogInformation("TSM siparişi silindi: işlem {TransactionId}, sipariş {OrderId}.", tx.Id, orderId);
                    return await CancelInDbAsync(tx.Id, userId, "Kasiyer POS'ta vazgeçti; TSM siparişi silindi.", ct).ConfigureAwait(false);

                case TsmOutcome.Rejected:
                    // TSM refuses deleting a non-OPEN/non-empty order: re-read — if it really is LOCKED/
                    // CLOSED the cashier gets the truthful in-device answer; the released status is synced.
                    var reread = await _client.GetOrderAsync(creds, orderId, target.AllDevices ? null : target.Csn, ct).ConfigureAwait(false);
                    // If the re-read fails, releaseStatus keeps the status read before the delete
                    // attempt.
                    if (reread.IsOk)
                        releaseStatus = TsmOrderStatuses.Normalize(reread.Value.Status) ?? releaseStatus;

                    return Result.Failure<FiscalCompletion>(Error.Conflict(InDeviceMessage));

                case TsmOutcome.NotFound:
                    return Result.Failure<FiscalCompletion>(Error.Conflict("TSM'de sipariş bulunamadı; cihazı kontrol edin (işlem kontrol listesine düşecek)."));

                default:
                    return Result.Failure<FiscalCompletion>(Error.Unavailable(UnreachableMessage));
            }
        }
        finally
        {
            // Releases the row with the outcome of this attempt. The 45 s lease itself expires regardless.
            await ReleaseAsync(leased, releaseStatus, leased.TsmPollErrors ?? 0, Now, setError: false, error: null, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private Task<Result<FiscalCompletion>> CancelInDbAsync(Guid id, Guid? userId, string reason, CancellationToken ct) =>
        FiscalHelpers.WriteAsync(_uow, _logger, "TSM iptal", async () =>
        {
            // The row is re-read under lock because the worker or a sale may have finished it
            // since the lease was taken.
            var tx = await _transactions.LockForUpdateAsync(id, ct).ConfigureAwait(false)!;
            if (tx is null)
                return Result.Failure<FiscalCompletion>(Error.NotFound("ÖKC işlemi"));

            if (tx.SaleId is not null || tx.Status != FiscalTransactionStatus.Pending)
            {
                // A row that reached Cancelled or Error meanwhile counts as success; any other
                // outcome is a conflict.
                return tx.Status is FiscalTransactionStatus.Cancelled or FiscalTransactionStatus.Error
                    ? Result.Success(FiscalHelpers.ToCompletion(tx))
                    : Result.Failure<FiscalCompletion>(Error.Conflict("ÖKC işlemi bu arada sonuçlandı; iptal edilmedi."));
            }

            tx.Status = FiscalTransactionStatus.Cancelled;
            tx.Error = reason;
            tx.CompletedAtUtc = Now;
            tx.UpdatedBy = userId;
            await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
            return Result.Success(FiscalHelpers.ToCompletion(tx));
        }, ct);

    /// <summary>
    /// Marks a submit that can never succeed as failed. Reads AND mutates Status inside one
    /// transaction, and returns cleanly if the row moved on meanwhile.
    /// </summary>
    private Task FailAsync(Guid id, string reason, CancellationToken ct) =>
        FiscalHelpers.WriteAsync(_uow, _logger, "TSM gönderim hatası", async () =>
        {
            var tx = await _transactions.LockForUpdateAsync(id, ct).ConfigureAwait(false)!;
            // A row that is bound, has a sale, or is no longer pending is left as is, so a late
            // failure never overwrites a real result.
            if (tx is null || tx.Status != FiscalTransactionStatus.Pending || tx.TsmOrderId is not null || tx.SaleId is not null)
                return Result.Success(false); // already terminal or bound meanwhile — nothing to record

            tx.Status = FiscalTransactionStatus.Error;
            tx.Error = reason;
            tx.CompletedAtUtc = Now;
            tx.ResultSource = "Tsm";
            await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
            return Result.Success(true);
        }, ct);

    // ============================== sync primitives ==============================

    /// <summary>Claim a transaction for this worker tick (expired lease / due schedule), or null if held.</summary>
    internal async Task<FiscalTransaction?> LeaseAsync(Guid id, bool requirePending, CancellationToken ct)
    {
        var leased = await FiscalHelpers.WriteAsync(_uow, _logger, "TSM kira", async () => Result.Success(
            await _tsm.TryLeaseAsync(id, Now, Now + LeaseDuration, requirePending, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        // A failed claim write reads as "held by someone else".
        return leased.IsSuccess ? leased.Value : null;
    }

    /// <summary>Every release also carries this attempt's outcome (status, errors, resume time) — one write.</summary>
    internal async Task ReleaseAsync(FiscalTransaction tx, string? status, int errors, DateTime next, bool setError = false, string? error = null, CancellationToken ct = default)
    {
        try
        {
            await FiscalHelpers.WriteAsync(_uow, _logger, "TSM kira bırakma", async () =>
            {
                await _tsm.ReleaseAsync(tx.Id, status, errors, next, setError, error, ct).ConfigureAwait(false);
                return Result.Success(true);
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Lease release is safe: the lease expires on its own — the worker never dies for a failed release.
            _logger.LogWarning(ex, "TSM kirası bırakılamadı: {TransactionId}.", tx.Id);
        }
    }

    internal async Task<TsmTerminalRow?> ReadTerminalAsync(Guid terminalId, CancellationToken ct)
    {
        var read = await FiscalHelpers.ReadAsync(_uow, async () => Result.Success(await _tsm.GetTerminalAsync(terminalId, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        var terminal = read.Value;
        // Same rule as ResolveTargetAsync: a single-device terminal without a CSN is unusable.
        return terminal is null || !terminal.AllDevices && string.IsNullOrWhiteSpace(terminal.Csn) ? null : terminal;
    }

    internal DateTime Backoff(int errors, TsmOutcome outcome = TsmOutcome.Unavailable, TimeSpan? minimum = null)
    {
        // The interval doubles per error up to 2^5 and is capped at 60 s. Example with 3 s
        // polling: 3, 6, 12, 24, 48 s, then 96 s cut to 60 s from the sixth error on.
        var seconds = _options.PollInterval.TotalSeconds * Math.Pow(2, Math.Clamp(errors - 1, 0, 5));
        var retryIn = TimeSpan.FromSeconds(Math.Min(60, seconds));
        // The floors are applied after the 60 s cap, so a minimum larger than 60 s would still
        // win.
        if (outcome == TsmOutcome.RateLimited && retryIn < TimeSpan.FromSeconds(30))
            retryIn = TimeSpan.FromSeconds(30);
        if (minimum is { } m && retryIn < m)
            retryIn = m;

        return Now + retryIn;
    }

    /// <summary>
    /// Unavailable and any other outcome fall through to the generic message, with "bağlantı
    /// hatası" used when no error text came back.
    /// </summary>
    internal static string Describe(TsmOutcome outcome, string? error) => outcome switch
    {
        TsmOutcome.AuthFailed => "TSM girişi başarısız: Yönetim › ÖKC'de TSM e-posta/parolayı kontrol edin. Yeniden deneniyor.",
        TsmOutcome.RateLimited => "TSM istek limiti aşıldı; biraz sonra yeniden deneniyor.",
        _ => "TSM'ye ulaşılamadı (" + (error ?? "bağlantı hatası") + "); yeniden deneniyor.",
    };
}
