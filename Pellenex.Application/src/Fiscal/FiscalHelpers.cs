/*
 * Shared helpers for the fiscal services: terminal resolution, ownership and mode checks, the
 * agent busy window, mapping to FiscalCompletion, and unit-of-work wrappers. ResolveTerminalAsync
 * feeds both CheckOwnTerminalAsync and CheckNoAgentModeAsync. WriteAsync and ReadAsync run a
 * delegate inside a ReadCommitted unit of work. WriteAsync commits only on a successful result and
 * turns exceptions into a generic error, while ReadAsync always rolls back.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

internal static class FiscalHelpers
{
    public const string NoTerminalMessage = "Bu oturum bir kasaya bağlı değil; önce vardiya açın.";

    public const string DeviceBusyMessage =
        "Bu kasada bir ÖKC işlemi cihazda sürüyor olabilir (sonucu henüz gelmedi). " +
        "Cihazdaki işlem bitince ya da birkaç dakika sonra tekrar deneyin; aksi hâlde aynı tutar iki kez tahsil edilebilir.";

    public const string OtherTerminalMessage = "ÖKC işlemi başka bir kasaya ait.";

    public const string AgentModeBlocksCheckoutMessage = "Bu kasada yazar kasa (ÖKC) açık; ödeme yazar kasadan alınmalı.";

    /// <summary>
    /// The session's own terminal wins. Otherwise the terminal of the current shift found by
    /// CurrentShift.FindAsync is used, and the result is null when neither yields one.
    /// </summary>
    public static async Task<Guid?> ResolveTerminalAsync(
        IPosSession session, ICashSessionRepository sessions, ITerminalRepository terminals, CancellationToken ct)
        => session.TerminalId ?? (await CurrentShift.FindAsync(sessions, terminals, session, false, ct).ConfigureAwait(false))?.TerminalId;

    /// <summary>
    /// For TSM rows, Pending alone means waiting, whatever the row's age.
    /// </summary>
    public static bool AwaitingDevice(FiscalTransaction tx, DateTime nowUtc)
    {
        if (tx.IsTsm)
        {
            return tx.Status == FiscalTransactionStatus.Pending;
        }

        // The agent window is 210 seconds. A row last updated 211 seconds ago fails the age test,
        // is treated as no longer waiting and so becomes cancellable.
        if (tx.Status != FiscalTransactionStatus.Pending
            || tx.UpdatedAtUtc < nowUtc.AddSeconds(-210))
        {
            return false;
        }

        var cmd = FiscalJson.Deserialize<FiscalResult>(tx.Result);
        // A stored result for this row's basket means the device has already answered. A missing
        // result, or one for another basket, means the answer is still outstanding.
        return cmd == null || cmd.BasketId != tx.BasketId;
    }

    public static async Task<Error?> CheckOwnTerminalAsync(
        IPosSession session, ICashSessionRepository sessions, ITerminalRepository terminals, FiscalTransaction tx,
        CancellationToken ct)
    {
        var caller = await ResolveTerminalAsync(session, sessions, terminals, ct).ConfigureAwait(false);
        if (caller == null)
        {
            return Error.Validation(NoTerminalMessage);
        }

        // Null means the caller may act on the row. No resolvable terminal gives a validation
        // error, and a different terminal gives Forbidden.
        return caller != tx.TerminalId ? Error.Forbidden(OtherTerminalMessage) : null;
    }

    public static async Task<Error?> CheckNoAgentModeAsync(
        IFiscalCatalogRepository? catalog, IPosSession? session,
        ICashSessionRepository sessions, ITerminalRepository terminals, CancellationToken ct)
    {
        // Any missing dependency or unresolved terminal yields null, so checkout is not blocked.
        // Only a terminal whose mode TerminalFiscalModes.IsFiscal accepts produces the conflict.
        if (catalog == null || session == null)
        {
            return null;
        }

        var caller = await ResolveTerminalAsync(session, sessions, terminals, ct).ConfigureAwait(false);
        if (caller == null)
        {
            return null;
        }

        var mode = await catalog.GetTerminalFiscalModeAsync(caller.Value, ct).ConfigureAwait(false);
        return TerminalFiscalModes.IsFiscal(mode) ? Error.Conflict(AgentModeBlocksCheckoutMessage) : null;
    }

    public static FiscalCompletion ToCompletion(FiscalTransaction tx)
        => new(tx.Id, tx.Status, tx.SaleId, tx.Error);

    public static async Task<Result<T>> WriteAsync<T>(
        IUnitOfWork uow, ILogger logger, string operation, Func<Task<Result<T>>> work, CancellationToken ct)
    {
        // BeginAsync sits outside the try, so a failure to start the unit of work propagates to
        // the caller instead of becoming a generic error.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var result = await work().ConfigureAwait(false);
            if (result.IsSuccess)
            {
                await uow.CommitAsync(ct).ConfigureAwait(false);
            }
            else
            {
                // A failure Result rolls back, which discards any writes the delegate made before
                // it returned the failure.
                await uow.RollbackAsync(ct).ConfigureAwait(false);
            }

            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ÖKC işlemi başarısız: {Operation}", operation);
            // The rollback uses CancellationToken.None so it still runs when the exception came
            // from a cancelled ct.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<T>(Error.UnexpectedGeneric());
        }
    }

    // Read-only counterpart of WriteAsync: the transaction is always rolled back,
    // with a fresh token so a cancelled request doesn't strand the unit of work.
    public static async Task<Result<T>> ReadAsync<T>(
        IUnitOfWork uow, Func<Task<Result<T>>> work, CancellationToken ct)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Unlike WriteAsync, exceptions from the delegate propagate to the caller after the
            // rollback in finally.
            return await work().ConfigureAwait(false);
        }
        finally
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
