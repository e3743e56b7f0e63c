/*
 * Lists the session branch's QR menu tokens as rows whose final flag is the negation of IsRevoked.
 * The read runs inside a ReadCommitted unit of work that is always rolled back, since nothing is
 * written.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Catalog;

public sealed class ListQrMenuTokensService
{
    private readonly IUnitOfWork _uow;
    private readonly IQrMenuTokenRepository _tokens;
    private readonly IPosSession _session;

    public ListQrMenuTokensService(
        IUnitOfWork uow,
        IQrMenuTokenRepository tokens,
        IPosSession session)
    {
        _uow = uow;
        _tokens = tokens;
        _session = session;
    }

    public async Task<IReadOnlyList<QrMenuTokenRow>> ExecuteAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Filtering by the session's branch keeps other branches' tokens out of the result.
            var rows = await _tokens.ListByBranchAsync(_session.BranchId, ct).ConfigureAwait(false);
            return rows
                .Select(t => new QrMenuTokenRow(
                    t.Id,
                    t.Label,
                    t.TableId,
                    t.CreatedAtUtc,
                    t.RevokedAtUtc,
                    !t.IsRevoked))
                .ToList();
        }
        finally
        {
            // Rollback runs on success too, with CancellationToken.None so it still runs after
            // cancellation.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
