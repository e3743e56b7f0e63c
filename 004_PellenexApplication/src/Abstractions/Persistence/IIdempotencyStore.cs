using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>
/// Keyed by request id, so a repeated command can return the stored ResultId.
/// </summary>
public interface IIdempotencyStore
{
    Task<IdempotencyRecord> GetAsync(Guid requestId, CancellationToken cancellationToken = default);

    Task StoreAsync(
        Guid requestId,
        string operation,
        string payloadHash,
        Guid resultId,
        Guid? actorUserId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// PayloadHash lets a repeat be compared against the first request.
/// </summary>
public sealed record IdempotencyRecord(string PayloadHash, Guid ResultId);

public sealed record CommandRecord(
    Guid RequestId,
    string Operation,
    Guid ResultId,
    Guid? ActorUserId,
    DateTime CompletedAtUtc);
