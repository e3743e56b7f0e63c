using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Sync;

/// <summary>One page of the change feed.</summary>
public sealed record SyncFeedPage(IReadOnlyList<SyncEnvelope> Envelopes, SyncFeedCursor Next, string FeedEpoch, bool HasMore);
