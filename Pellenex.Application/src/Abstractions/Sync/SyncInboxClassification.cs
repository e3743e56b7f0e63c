/*
 * Pairs the ids classified as rejected with the ids classified for retry.
 */
namespace Pellenex.Application.Abstractions.Sync;

public sealed record SyncInboxClassification(
    IReadOnlySet<Guid> RejectedIds,
    IReadOnlySet<Guid> RetryIds);
