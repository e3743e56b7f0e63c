using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Persistence;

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
