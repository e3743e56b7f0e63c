namespace Pellenex.Application.Abstractions.Sync;

/// Inbox and outbox counts together with the feed state.
public sealed record SyncHealthSnapshot(
    int InboxPending,
    int InboxBlocked,
    int InboxQuarantined,
    int InboxRejected,
    int OutboxPending,
    int OutboxRejected,
    string FeedState,
    string? FeedError);
