/*
 * Builds a SyncNodeView from the node's sync role, given as the enum's name, its local branch id,
 * and the latest HQ menu version read from the publication repository.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Application.Services.Catalog;

public sealed record SyncNodeView(string Role, Guid? BranchId, int? HqMenuVersion);

/// <summary>
/// Bu PC'nin senkron rolü + aktif şubesi + en son işlediği HQ menü yayın sürümü.
/// </summary>
public sealed class GetSyncNodeService
{
    private readonly IUnitOfWork _uow;
    private readonly IMenuPublicationRepository _publications;
    private readonly ISyncNodeInfo _node;

    public GetSyncNodeService(IUnitOfWork uow, IMenuPublicationRepository publications, ISyncNodeInfo node)
    {
        _uow = uow;
        _publications = publications;
        _node = node;
    }

    public async Task<SyncNodeView> ExecuteAsync(CancellationToken ct = default)
    {
        // The transaction only brackets the version read; the finally block always rolls it back,
        // so nothing is persisted.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var role = _node.Role.ToString();
            var branch = _node.LocalBranchId;
            var version = await _publications.GetLatestHqVersionAsync(ct).ConfigureAwait(false);
            return new SyncNodeView(role, branch, version);
        }
        finally
        {
            // CancellationToken.None lets the rollback run even after ct has been cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
