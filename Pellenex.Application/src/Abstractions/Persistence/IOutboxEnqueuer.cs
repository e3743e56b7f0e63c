namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>Queues an aggregate change into the outbox.</summary>
public interface IOutboxEnqueuer
{
    /// <summary>
    /// The payload arrives as serialized JSON text, not as an object.
    /// </summary>
    Task EnqueueAsync(string aggregateType, Guid aggregateId, string operation, string payloadJson,
        CancellationToken ct = default);
}
