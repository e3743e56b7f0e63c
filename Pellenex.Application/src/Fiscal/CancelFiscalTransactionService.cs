/*
 * Cancels a pending fiscal transaction that belongs to the caller's own terminal. When a TSM
 * service is injected, ExecuteAsync first reads the row in a read-only unit of work to check that
 * it exists and belongs to this terminal, then passes TSM rows to TsmFiscalService.CancelAsync.
 * Every other case goes through CancelAgentAsync. That method locks the row inside a write unit of
 * work, checks the terminal again and runs an ordered series of guards before marking the row
 * Cancelled. FiscalHelpers.WriteAsync commits only when the result is a success and rolls back
 * otherwise.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Cashier-initiated abandon of a pending fiscal transaction ("iptal edin"). A row with
/// a recorded sale or an issued receipt can't be abandoned this way; one that is already
/// canceled or failed is returned as it stands.
/// </summary>
public sealed class CancelFiscalTransactionService
{
    private readonly IUnitOfWork _uow;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ILogger<CancelFiscalTransactionService> _logger;
    private readonly ITerminalRepository? _terminals;
    /// <summary>
    /// When this is null, ExecuteAsync skips the pre-read and routes every cancel, including TSM
    /// rows, through CancelAgentAsync.
    /// </summary>
    private readonly TsmFiscalService? _tsm;

    public CancelFiscalTransactionService(
        IUnitOfWork uow, IFiscalTransactionRepository transactions, IPosSession session, IClock clock,
        ICashSessionRepository cashSessions, ILogger<CancelFiscalTransactionService> logger,
        ITerminalRepository? terminals = null,
        TsmFiscalService? tsm = null)
    {
        _uow = uow;
        _transactions = transactions;
        _session = session;
        _clock = clock;
        _cashSessions = cashSessions;
        _logger = logger;
        _terminals = terminals;
        _tsm = tsm;
    }

    public async Task<Result<FiscalCompletion>> ExecuteAsync(Guid transactionId, CancellationToken ct = default)
    {
        if (_tsm is not null)
        {
            // This pre-read takes no lock and is always rolled back. It only decides the route,
            // because CancelAgentAsync reads the row again under a lock.
            var gate = await FiscalHelpers.ReadAsync(_uow, async () =>
            {
                var probe = await _transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
                if (probe is null)
                {
                    return Result.Failure<FiscalTransaction>(Error.NotFound("ÖKC işlemi"));
                }

                var busy = await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals!, probe, ct)
                    .ConfigureAwait(false);
                return busy is not null ? Result.Failure<FiscalTransaction>(busy) : Result.Success(probe);
            }, ct).ConfigureAwait(false);
            if (gate.IsFailure)
            {
                return Result.Failure<FiscalCompletion>(gate.Error);
            }

            // Non-TSM rows fall through to the agent path below, where the not-found and terminal
            // checks run again on the locked row.
            if (gate.Value.IsTsm)
            {
                return await _tsm.CancelAsync(gate.Value, _session.UserId, ct).ConfigureAwait(false);
            }
        }

        return await CancelAgentAsync(transactionId, ct).ConfigureAwait(false);
    }

    private Task<Result<FiscalCompletion>> CancelAgentAsync(Guid transactionId, CancellationToken ct)
        => FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC iptal", async () =>
        {
            // Locking the row keeps a concurrent completion from changing it between the guards
            // below and the update.
            var tx = await _transactions.LockForUpdateAsync(transactionId, ct).ConfigureAwait(false);
            if (tx is null)
            {
                return Result.Failure<FiscalCompletion>(Error.NotFound("ÖKC işlemi"));
            }

            // This check is repeated here because the agent path is also reached without the
            // pre-read, whenever no TSM service was injected.
            var gate = await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals!, tx, ct)
                .ConfigureAwait(false);
            if (gate is not null)
            {
                return Result.Failure<FiscalCompletion>(gate);
            }

            // A fiscal result already confirmed a sale: there is nothing to abandon.
            if (tx.SaleId is not null)
            {
                return Result.Failure<FiscalCompletion>(
                    Error.Conflict("Bu ÖKC işlemi satışa dönüştü; iptal edilemez. Satışı iade/iptal edin."));
            }

            // The device already approved the receipt: abandoning it would lose that outcome.
            if (FiscalJson.Deserialize<FiscalResult>(tx.Result)?.Status is FiscalResultStatus.Success)
            {
                return Result.Failure<FiscalCompletion>(
                    Error.Conflict("Cihazda fiş kesildi; işlem iptal edilemez. Tamamlamayı yeniden deneyin."));
            }

            // Already terminal on the POS side: surface that state instead of cancelling.
            if (tx.Status is FiscalTransactionStatus.Cancelled or FiscalTransactionStatus.Error)
            {
                // Nothing is written for an already cancelled or errored row. WriteAsync still
                // commits because the result is a success, and the caller gets the row's current
                // state.
                return Result.Success(FiscalHelpers.ToCompletion(tx));
            }

            // The outcome is unknown: abandoning would lose the only record of it.
            if (tx.Status == FiscalTransactionStatus.NeedsAttention)
            {
                return Result.Failure<FiscalCompletion>(Error.Conflict(
                    "Bu işlemin sonucu belirsiz; cihazı kontrol edip yönetici kapatmalı."));
            }

            // A TSM row reaches this point only when no TSM service was injected, because
            // ExecuteAsync otherwise hands TSM rows off before this method runs.
            if (tx.IsTsm)
            {
                return Result.Failure<FiscalCompletion>(Error.Unavailable(
                    "TSM'ye ulaşılamadı; işlem iptal edilmedi (sipariş cihazda kalabilir). " +
                    "Bağlantıyı kontrol edip tekrar deneyin."));
            }

            // For agent rows this is true while the row is Pending, was updated within the last
            // 210 seconds and has no stored result for its basket. In that case the cancel is
            // refused so the device's answer can still arrive.
            if (FiscalHelpers.AwaitingDevice(tx, _clock.UtcNow))
            {
                return Result.Failure<FiscalCompletion>(Error.Conflict(
                    "ÖKC işlemi cihazda sürüyor; vazgeçmek için cihazda satışı iptal edin, sonuç gelince işlem kapanır."));
            }

            // Reaching here means the row has no sale, no successful result, is not in a terminal
            // or needs-attention state and is not waiting on the device.
            tx.Status = FiscalTransactionStatus.Cancelled;
            tx.Error = "Kasiyer POS'ta vazgeçti.";
            tx.CompletedAtUtc = _clock.UtcNow;
            tx.UpdatedBy = _session.UserId;
            // The change becomes durable only when WriteAsync commits after this delegate returns
            // a success.
            await _transactions.UpdateAsync(tx, ct).ConfigureAwait(false);
            _logger.LogInformation("ÖKC işlemi {TransactionId} POS'ta iptal edildi.", tx.Id);
            return Result.Success(FiscalHelpers.ToCompletion(tx));
        }, ct);
}
