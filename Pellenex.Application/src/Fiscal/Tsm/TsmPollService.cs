/*
 * Polls a queue of fiscal transactions sent to the TSM service and drives each one to completion.
 * RunOnceAsync leases due rows in one write, then hands each to ProcessAsync. ProcessAsync submits
 * unsent rows, loads branch credentials and the terminal's device serial, and either queries the
 * order or goes straight to marking it processed on the portal. Closed orders are completed
 * through CompleteFiscalTransactionService and then marked processed; error or missing orders are
 * closed as uncertain. Every path that does not finish releases the row back to the queue with an
 * error count and a next due time, so the next round picks it up.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>
/// TSM ÖKC sonuç toplayıcı. Vadesi gelen kuyruk satırlarını kiralar, sipariş durumunu sorgular,
/// sonuçları işler ve portalda fişi işaretler.
/// </summary>
public sealed class TsmPollService
{
    /// <summary>
    /// Fixed wait before retrying completion steps that do not depend on the network: a stored
    /// result that failed, a completion with no sale yet, and uncertain closures.
    /// </summary>
    private static readonly TimeSpan RetryCompleteAfter = TimeSpan.FromSeconds(60);

    private readonly IUnitOfWork _uow;
    private readonly IFiscalTsmRepository _tsm;
    private readonly TsmFiscalService _service;
    private readonly ITsmClient _client;
    private readonly CompleteFiscalTransactionService _complete;
    private readonly IFiscalBackgroundSession _backgroundSession;
    private readonly TsmOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<TsmPollService> _logger;

    public TsmPollService(
        IUnitOfWork uow, IFiscalTsmRepository tsm, TsmFiscalService service, ITsmClient client,
        CompleteFiscalTransactionService complete, IFiscalBackgroundSession backgroundSession,
        TsmOptions options, IClock clock, ILogger<TsmPollService> logger)
    {
        _uow = uow;
        _tsm = tsm;
        _service = service;
        _client = client;
        _complete = complete;
        _backgroundSession = backgroundSession;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Every due time and lease bound in this class is computed from this clock in UTC.
    /// </summary>
    private DateTime Now => _clock.UtcNow;

    /// <summary>Bir tur döndürür: vadesi gelen kuyruk satırlarını sorgular. İşlenen satır sayısını döner.</summary>
    public async Task<int> RunOnceAsync(int limit = 20, CancellationToken ct = default)
    {
        // Önce vadesi gelen satırları tek bir yazma işlemi içinde kirala.
        var leased = await FiscalHelpers.WriteAsync(_uow, _logger, "TSM vadesi gelenler",
            async () => Result.Success<IReadOnlyList<FiscalTransaction>>(
                await _tsm.LeaseDueAsync(Now, Now + TsmFiscalService.LeaseDuration, limit, ct).ConfigureAwait(false)), ct)
            .ConfigureAwait(false);
        // A failed lease write leaves no rows leased, so returning zero loses nothing.
        if (leased.IsFailure)
        {
            return 0; // Sonraki tur yeniden dener.
        }

        // The lease from LeaseDueAsync runs until Now plus LeaseDuration, so each row must be
        // finished or released before then or another round may pick it up again.
        foreach (var tx in leased.Value)
        {
            if (ct.IsCancellationRequested)
            {
                // Rows skipped here stay leased until the lease expires, and they still count in
                // the returned total.
                break;
            }

            try
            {
                // Each row is isolated, so one failure does not stop the rest of the batch.
                await ProcessAsync(tx, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "TSM işlemi işlenemedi: {TransactionId}.", tx.Id);
                // A null counter counts as zero, so the first failure stores 1 and the backoff
                // grows with each later one.
                var errors = (tx.TsmPollErrors ?? 0) + 1;
                // CancellationToken.None lets the release be written even when the round is being
                // cancelled.
                await _service.ReleaseAsync(tx, null, errors,
                    _service.Backoff(errors, TsmOutcome.Unavailable), ct: CancellationToken.None).ConfigureAwait(false);
            }
        }

        return leased.Value.Count;
    }

    private async Task ProcessAsync(FiscalTransaction tx, CancellationToken ct)
    {
        // Henüz gönderilmemiş satır önce gönderilir.
        if (tx.Status == FiscalTransactionStatus.Pending && tx.TsmOrderId is null)
        {
            // After submission the same row continues below, so a newly created order can be
            // handled in this same pass.
            await _service.SubmitLeasedAsync(tx, ct).ConfigureAwait(false);
        }

        // Taken after submission so it reflects whatever the submit step left on the row.
        var errors = tx.TsmPollErrors ?? 0;

        var creds = await _service.LoadCredentialsAsync(tx.BranchId, ct).ConfigureAwait(false);
        if (creds is null)
        {
            // Missing credentials count as an error, with a 30 second value passed to Backoff, and
            // the message shown to the user says which settings to fill in.
            await _service.ReleaseAsync(tx, null, errors + 1, _service.Backoff(errors + 1, TsmOutcome.Unavailable, TimeSpan.FromSeconds(30)),
                setError: true, error: "TSM ayarları eksik: Yönetim › ÖKC ekranından TSM e-posta/parola ve bu kasanın cihaz sicil no'sunu girin.", ct: ct)
                .ConfigureAwait(false);
            return;
        }

        var terminal = await _service.ReadTerminalAsync(tx.TerminalId, ct).ConfigureAwait(false);
        // The serial is sent only when the terminal is known and not set to all devices; otherwise
        // null is passed and the query is not limited to one device.
        var csn = terminal is not null && !terminal.AllDevices ? terminal.Csn : null;

        // Satış zaten kaydedildiyse ağa sormadan portalda işlendi olarak işaretle.
        if (tx.SaleId is not null)
        {
            // A linked sale means completion already succeeded, so only the portal mark is left.
            await MarkProcessedAsync(tx, creds, csn, ct).ConfigureAwait(false);
            return;
        }

        // Sipariş durumunu kasanın cihaz sicil no'suyla sorgula.
        if (tx.TsmOrderId is not null)
        {
            // Daha önce alınmış bir sonuç varsa önce onun işlenmesi tekrar denenir.
            if (tx.Result is not null)
            {
                // A stored result from an earlier pass is replayed instead of querying the order
                // again.
                var reportResult = FiscalJson.Deserialize<FiscalResult>(tx.Result);
                if (reportResult is not null && reportResult.Status != FiscalOperationStatus.Failed)
                {
                    await CompleteAsync(tx, reportResult, creds, csn, ct).ConfigureAwait(false);
                }
                else
                {
                    // A missing or failed stored result is retried after 60 seconds without
                    // raising the error count.
                    await _service.ReleaseAsync(tx, null, errors, Now + RetryCompleteAfter, ct: ct).ConfigureAwait(false);
                }

                return;
            }

            var response = await _client.GetOrderAsync(creds, tx.TsmOrderId!, csn, ct).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case TsmOutcome.Ok:
                    var order = response.Value!;
                    // Normalize maps the portal's status text to the TsmOrderStatuses constants
                    // that the switch below compares against.
                    var status = TsmOrderStatuses.Normalize(order.Status);
                    if (status != tx.TsmStatus)
                    {
                        _logger.LogInformation("TSM siparişi {OrderId} (işlem {TransactionId}): {Old} → {New}.",
                            order.Id, tx.Id, tx.TsmStatus, status);
                    }

                    switch (status)
                    {
                        case TsmOrderStatuses.Error:
                            await CompleteUncertainAsync(tx, TsmOrderStatuses.Error,
                                "TSM siparişi hata durumunda (ERROR); fişin kesilip kesilmediğini cihazdan kontrol edin.", ct).ConfigureAwait(false);
                            return;
                        case TsmOrderStatuses.Closed:
                            await CompleteAsync(tx, TsmOrderMapper.ToResult(tx, order), creds, csn, ct).ConfigureAwait(false);
                            return;
                        default:
                            // Any other status means the order is still in progress, so the error
                            // count resets to 0 and the row is polled again after PollInterval.
                            await _service.ReleaseAsync(tx, status, 0, Now + _options.PollInterval, ct: ct).ConfigureAwait(false);
                            return;
                    }

                case TsmOutcome.NotFound:
                    // A missing order may still have been printed, so the transaction is closed as
                    // uncertain rather than as failed.
                    await CompleteUncertainAsync(tx, null,
                        "TSM siparişi bulunamadı (cihazda ya da portalda silinmiş olabilir); fişin kesilip kesilmediğini cihazdan kontrol edin.", ct).ConfigureAwait(false);
                    return;

                default:
                    // Other outcomes, such as Unavailable, raise the error count and record a
                    // readable reason on the row.
                    await _service.ReleaseAsync(tx, null, errors + 1,
                        _service.Backoff(errors + 1, response.Outcome), setError: true, error: TsmFiscalService.Describe(response.Outcome, response.Error), ct: ct)
                        .ConfigureAwait(false);
                    _logger.LogWarning("TSM sorgusu ertelendi: {TransactionId} ({Outcome} {Error}).",
                        tx.Id, response.Outcome, response.Error);
                    return;
            }
        }
    }

    private async Task CompleteAsync(FiscalTransaction tx, FiscalResult result, TsmCredentials creds, string? csn, CancellationToken ct)
    {
        var errors = tx.TsmPollErrors ?? 0;

        Result<FiscalCompletion> completed;
        // Completion runs inside a background session scoped to the transaction's cashier, branch
        // and terminal. The scope is disposed before the release below.
        using (_backgroundSession.Begin(tx.CashierId, tx.BranchId, tx.TerminalId))
        {
            completed = await _complete.ExecuteFromTsmAsync(tx.Id, result, ct).ConfigureAwait(false);
        }

        if (completed.IsFailure)
        {
            _logger.LogWarning("TSM sonucu işlenemedi: {TransactionId} ({Error}); yeniden denenecek.", tx.Id, completed.Error.Message);
            // The row keeps the Closed status so a later pass retries completion instead of
            // treating the order as open.
            await _service.ReleaseAsync(tx, TsmOrderStatuses.Closed, errors + 1, _service.Backoff(errors + 1, TsmOutcome.Unavailable), ct: ct).ConfigureAwait(false);
            return;
        }

        // Sonuç henüz bir satışa bağlanmadıysa portal işaretlenmez; satır daha sonra yeniden denenir.
        if (completed.Value.SaleId is null)
        {
            // Without a sale the portal is not marked. The row comes back after 60 seconds with
            // its error count raised.
            await _service.ReleaseAsync(tx, TsmOrderStatuses.Closed, errors + 1, Now + RetryCompleteAfter, ct: ct).ConfigureAwait(false);
            return;
        }

        await MarkProcessedAsync(tx, creds, csn, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Durum belirsiz kapanışı: fiş kesilmiş olabilir. İşlem belirsiz sonuçla kapatılır ve satır
    /// daha sonra yeniden denenmek üzere bırakılır.
    /// </summary>
    private async Task CompleteUncertainAsync(FiscalTransaction tx, string? status, string message, CancellationToken ct)
    {
        using (_backgroundSession.Begin(tx.CashierId, tx.BranchId, tx.TerminalId))
        {
            // The completion result is not checked here; the row is released the same way whatever
            // it returns.
            await _complete.ExecuteFromTsmAsync(tx.Id, TsmOrderMapper.Uncertain(tx, message), ct).ConfigureAwait(false);
        }

        // Resets the error count and stores the order status, or null when the order was not
        // found.
        await _service.ReleaseAsync(tx, status, 0, Now + RetryCompleteAfter, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Portalda "işlendi" işareti. İşaret başarıyla konduysa ya da sipariş artık işaretlenemiyorsa
    /// işlem kapatılır; aksi halde satır bırakılıp yeniden denenir.
    /// </summary>
    private async Task MarkProcessedAsync(FiscalTransaction tx, TsmCredentials creds, string? csn, CancellationToken ct)
    {
        var errors = tx.TsmPollErrors ?? 0;
        var marked = await _client.MarkProcessedAsync(creds, tx.TsmOrderId!, csn, ct).ConfigureAwait(false);
        // Gone and Forbidden mean the portal will not accept the mark, so the transaction is
        // closed locally anyway.
        if (marked.IsOk || marked.Outcome is TsmOutcome.Gone or TsmOutcome.Forbidden)
        {
            await FiscalHelpers.WriteAsync(_uow, _logger, "TSM işlendi", async () =>
            {
                // Records the processed time locally inside its own write transaction.
                await _tsm.MarkProcessedAsync(tx.Id, Now, ct).ConfigureAwait(false);
                return Result.Success(true);
            }, ct).ConfigureAwait(false);
            if (!marked.IsOk)
            {
                _logger.LogWarning("TSM siparişi {OrderId} işlendi işaretlenemedi ({Outcome} {Error}); işlem kapatıldı.",
                    tx.TsmOrderId, marked.Outcome, marked.Error);
            }
        }
        else
        {
            // Any other outcome keeps the Closed status and backs off by that outcome, so only the
            // portal mark is retried.
            await _service.ReleaseAsync(tx, TsmOrderStatuses.Closed, errors + 1,
                _service.Backoff(errors + 1, marked.Outcome), ct: ct)
                .ConfigureAwait(false);
        }
    }
}
