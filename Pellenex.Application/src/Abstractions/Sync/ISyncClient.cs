/*
 * Declares the sync transport: a reachability check, pushing envelopes, pulling changes or
 * snapshots after a server version in batches, and paging a feed by cursor.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncClient
{
    Task<bool> IsReachableAsync(CancellationToken ct = default);

    Task<SyncPushResult> PushAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default);

    Task<IReadOnlyList<SyncEnvelope>> PullAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default);

    Task<IReadOnlyList<SyncEnvelope>> PullSnapshotAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default);

    Task<SyncFeedPage> PullFeedAsync(SyncFeedCursor after, int batchSize, CancellationToken ct = default);
}
