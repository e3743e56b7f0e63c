using Pellenex.Realtime.Contracts;

namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>Publishes realtime envelopes to connected clients.</summary>
public interface IRealtimeBroadcaster
{
    /// <summary>
    /// Takes a batch, so several envelopes go out in one call.
    /// </summary>
    Task PublishAsync(IReadOnlyList<RealtimeEnvelope> envelopes, CancellationToken ct = default);
}
