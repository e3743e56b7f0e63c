/*
 * Lists the fiscal transactions still open on the terminal that this POS session resolves to, and
 * turns each stored row into a FiscalOpenTransaction whose basket is deserialized from its stored
 * JSON. The lookup runs as a lambda passed to FiscalHelpers.ReadAsync together with the unit of
 * work. If no terminal can be resolved, the caller gets an empty list as a success rather than an
 * error.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Açık ÖKC işlemleri — POS'un cihazında bekleyen işlemlerin listesi.
/// </summary>
public sealed class ListOpenFiscalTransactionsService
{
    private readonly IUnitOfWork _uow;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    /// <summary>
    /// Optional and null by default; it is handed on unchanged to
    /// FiscalHelpers.ResolveTerminalAsync.
    /// </summary>
    private readonly ITerminalRepository? _terminals;

    public ListOpenFiscalTransactionsService(
        IUnitOfWork uow, IFiscalTransactionRepository transactions,
        ICashSessionRepository cashSessions, IPosSession session, ITerminalRepository? terminals = null)
    { _uow = uow; _transactions = transactions; _cashSessions = cashSessions; _session = session; _terminals = terminals; }

    public Task<Result<IReadOnlyList<FiscalOpenTransaction>>> ExecuteAsync(CancellationToken ct = default) =>
        FiscalHelpers.ReadAsync(_uow, async () =>
        {
            var terminalId = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
            // With no resolved terminal there is nothing to show, so this is an empty success and
            // not a failure.
            if (terminalId is not { } tid) return Result.Success<IReadOnlyList<FiscalOpenTransaction>>(Array.Empty<FiscalOpenTransaction>());
            var open = await _transactions.ListOpenByTerminalAsync(tid, ct).ConfigureAwait(false);
            // The Channel column may be null on stored rows, in which case "Agent" is reported
            // instead.
            return Result.Success<IReadOnlyList<FiscalOpenTransaction>>(open.Select(t =>
                new FiscalOpenTransaction(t.Id, t.Status, t.BasketId, t.TotalKurus, t.Attempts, t.CreatedAtUtc, t.Error, t.SaleId, FiscalJson.Deserialize<FiscalBasket>(t.Basket), t.Kind, t.TargetSaleId, t.Channel ?? "Agent", t.TsmStatus, t.TsmOrderName, t.TsmOrderNo))
                .ToList());
        }, ct);
}
