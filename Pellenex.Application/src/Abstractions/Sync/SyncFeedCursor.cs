using System;

namespace Pellenex.Application.Abstractions.Sync;

/// <summary>Opaque keyset cursor: the change_feed (xact_id, id) high-water the client has pulled through.</summary>
public sealed record SyncFeedCursor(long XactId, Guid Id);
