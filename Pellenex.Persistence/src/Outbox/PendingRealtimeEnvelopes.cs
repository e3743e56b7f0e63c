/*
 * Collects envelopes under a single lock. Drain returns everything added so far and empties the
 * buffer in one atomic step, while Clear discards the contents without returning them.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Contracts;

namespace Pellenex.Persistence.Outbox;

/// <summary>
/// Thread-safe buffer of the realtime envelopes collected by
/// OutboxEnqueuer.EnqueueAsync until they are drained for broadcast.
/// </summary>
internal sealed class PendingRealtimeEnvelopes
{
    private readonly System.Collections.Generic.List<RealtimeEnvelope> _buffer = new();
    private readonly object _lock = new();

    public void Add(RealtimeEnvelope envelope)
    {
        lock (_lock) { _buffer.Add(envelope); }
    }

    public System.Collections.Generic.IReadOnlyList<RealtimeEnvelope> Drain()
    {
        lock (_lock)
        {
            // An empty buffer returns the shared empty array instead of allocating a copy.
            if (_buffer.Count == 0)
                return System.Array.Empty<RealtimeEnvelope>();

            var drained = _buffer.ToArray();
            _buffer.Clear();
            return drained;
        }
    }

    public void Clear()
    {
        lock (_lock) { _buffer.Clear(); }
    }
}
