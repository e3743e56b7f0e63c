using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Contracts;

namespace Pellenex.Persistence.Realtime;

/// <summary>
/// Fallback broadcaster that discards every envelope and reports success.
/// </summary>
internal sealed class NoOpRealtimeBroadcaster : IRealtimeBroadcaster
{
    /// <summary>
    /// Returns a completed task without inspecting the list, so null, empty and full lists behave
    /// alike.
    /// </summary>
    public Task PublishAsync(IReadOnlyList<RealtimeEnvelope> envelopes, CancellationToken ct = default)
        => Task.CompletedTask;
}
