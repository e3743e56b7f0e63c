/*
 * Immutable records describing sync outbox entries, per-branch and total loyalty points, and the
 * state of the sync feed and recovery.
 */
namespace Pellenex.Application.Abstractions.Sync;
public sealed record OutboxRecord(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    string AggregateType,
    Guid AggregateId,
    string Operation,
    string PayloadJson,
    DateTime OccurredAtUtc,
    long OriginSeq = 0);
public sealed record BranchLoyaltyBalance(Guid BranchId, string BranchName, long Points, bool IsCenter);
public sealed record ConsolidatedLoyaltyBalance(Guid CustomerId, string CustomerName, IReadOnlyList<BranchLoyaltyBalance> Branches, long TotalPoints);
public sealed record SyncFeedState(long? LastXactId, Guid? LastFeedId, string? FeedEpoch, string? FeedState, string? FeedError)
{
    /// <summary>
    /// Builds a cursor only when both the last transaction id and the last feed id are set; if
    /// either is null, this returns null.
    /// </summary>
    public SyncFeedCursor? Cursor =>
        LastXactId is long xactId && LastFeedId is Guid feedId
            ? new SyncFeedCursor(xactId, feedId)
            : null;
}
public sealed record SyncRecoveryState(
    Guid? RestoreGeneration,
    bool Pending,
    string? Role,
    string? Reason,
    DateTime? StartedAtUtc,
    IReadOnlyList<Guid> AwaitingBranchIds)
{
    /// <summary>
    /// Shared instance with nothing pending and an empty, non-null list of awaiting branches.
    /// </summary>
    public static SyncRecoveryState None { get; } = new(
        null,
        false,
        null,
        null,
        null,
        Array.Empty<Guid>());

    /// <summary>
    /// Case is ignored, so "Hub" also matches; a null Role gives false.
    /// </summary>
    public bool IsHub => string.Equals(Role, "hub", StringComparison.OrdinalIgnoreCase);
}
