using System;
using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Sync;

/// <summary>
/// Outcome of a push: aggregates the server rejected outright versus those to retry.
/// </summary>
public sealed record SyncPushResult(IReadOnlySet<Guid> FailedIds)
{
    /// <summary>
    /// One set shared as the default by every result that leaves RejectedIds or RetryIds unset; it
    /// is typed read-only so holders cannot add to it without a cast.
    /// </summary>
    private static readonly IReadOnlySet<Guid> Empty = new HashSet<Guid>();

    /// <summary>Every push acknowledged.</summary>
    public static SyncPushResult Success { get; } = new(new HashSet<Guid>());

    /// <summary>
    /// Ids the server rejected outright; re-sending them can never succeed.
    /// </summary>
    public IReadOnlySet<Guid> RejectedIds { get; init; } = Empty;

    /// <summary>
    /// Ids to retry after backoff.
    /// </summary>
    public IReadOnlySet<Guid> RetryIds { get; init; } = Empty;

    /// <summary>
    /// Whether <see cref="RejectedIds"/> / <see cref="RetryIds"/> are an authoritative split.
    /// </summary>
    public bool Classified { get; init; }
}
