/*
 * Declares the local side of sync: outbox reads, marks and purges; per-tenant version cursors and
 * feed state; recovery state; writing, classifying and applying inbox envelopes; master delta and
 * feed reads; and health. Outbox ids read in a batch are reported back through one of three mark
 * calls: processed, failed with an error, or rejected with an error.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncStore
{
    Task<IReadOnlyList<OutboxRecord>> ReadPendingOutboxAsync(int batch, CancellationToken ct = default);

    Task MarkOutboxProcessedAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);

    Task MarkOutboxFailedAsync(IReadOnlyList<Guid> ids, string error, CancellationToken ct = default);

    Task MarkOutboxRejectedAsync(IReadOnlyList<Guid> ids, string error, CancellationToken ct = default);

    Task<int> PurgeOutboxAsync(TimeSpan retention, CancellationToken ct = default);

    /// <summary>
    /// The local purge runs in at most maxBatches rounds and returns an int count.
    /// </summary>
    Task<int> PurgeLocalOutboxAsync(TimeSpan retention, int maxBatches, CancellationToken ct = default);

    Task<long> GetCursorAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// Stores the long server version for each tenant, the same kind of value that
    /// ISyncClient.PullAsync takes as its starting point.
    /// </summary>
    Task SetCursorAsync(Guid tenantId, long lastServerVersion, CancellationToken ct = default);

    Task<SyncFeedState> GetFeedStateAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// The feed cursor and the feed epoch string are written together in one call.
    /// </summary>
    Task SetFeedCursorAsync(Guid tenantId, SyncFeedCursor cursor, string feedEpoch, CancellationToken ct = default);
    Task SetFeedStatusAsync(Guid tenantId, string state, string? error, CancellationToken ct = default);

    Task<SyncRecoveryState> GetRecoveryStateAsync(CancellationToken ct = default);
    Task<bool> CompleteRecoveryAsync(CancellationToken ct = default);

    Task<int> WriteInboxAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default);

    Task<IReadOnlySet<Guid>> GetFailedInboxServerMessageIdsAsync(IReadOnlyList<Guid> serverMessageIds, CancellationToken ct = default);

    Task<SyncInboxClassification> ClassifyInboxAsync(IReadOnlyList<Guid> serverMessageIds, CancellationToken ct = default);

    /// <summary>
    /// This overload takes only a direction; the next one also takes a SyncApplyPolicy.
    /// </summary>
    Task<int> ApplyPendingInboxAsync(SyncDirection direction, CancellationToken ct = default);

    Task<int> ApplyPendingInboxAsync(SyncDirection direction, SyncApplyPolicy policy, CancellationToken ct = default);

    Task<IReadOnlyList<SyncEnvelope>> ReadMasterDeltaAsync(long sinceRowVersion, int batch, CancellationToken ct = default);

    /// <summary>
    /// This overload adds a long window alongside the starting row version and the batch size.
    /// </summary>
    Task<IReadOnlyList<SyncEnvelope>> ReadMasterDeltaAsync(long sinceRowVersion, int batch, long window, CancellationToken ct = default);

    Task<SyncFeedPage> ReadMasterFeedAsync(SyncFeedCursor after, int batch, CancellationToken ct = default);

    Task<SyncHealthSnapshot> GetHealthAsync(CancellationToken ct = default);
}
