/*
 * Lists draft-takeover records filtered by original owner, taking user and start time, inside a
 * read-committed unit of work. Nothing is written, so the unit of work is rolled back on every
 * path.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Devices;

/// <summary>
/// Devralma kayıtlarını sahibe, devralana ve başlangıç zamanına göre süzerek listeler.
/// </summary>
public sealed class ListDraftTakeoversService
{
    private readonly IUnitOfWork _uow;
    private readonly IDraftTakeoverRepository _takeovers;

    /// <summary>Varsayılan sayfa boyutu.</summary>
    public const int DefaultLimit = 200;

    /// <summary>Sayfa boyutu için üst sınır.</summary>
    public const int MaxLimit = 1000;

    public ListDraftTakeoversService(IUnitOfWork uow, IDraftTakeoverRepository takeovers)
    {
        _uow = uow;
        _takeovers = takeovers;
    }

    public async Task<IReadOnlyList<DraftTakeoverRow>> ExecuteAsync(
        Guid? fromUserId,
        Guid? toUserId,
        DateTime? sinceUtc,
        int? limit = null,
        CancellationToken ct = default)
    {
        // A null limit becomes 200, and every value is clamped into 1..1000. For example, 0 or -5
        // gives 1, and 5000 gives 1000.
        var effectiveLimit = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var filter = new DraftTakeoverFilter(fromUserId, toUserId, sinceUtc, effectiveLimit);
            return await _takeovers.ListAsync(filter, ct).ConfigureAwait(false);
        }
        finally
        {
            // This also runs on success, after the list has already been read and awaited.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
