using System;

namespace Pellenex.Application.Abstractions.Sync;

/// <summary>One replicated aggregate change. BranchId / OriginSeq are optional and default to null.</summary>
public sealed record SyncEnvelope(
    Guid MessageId,
    string AggregateType,
    Guid AggregateId,
    string Operation,
    string PayloadJson,
    DateTime OccurredAtUtc,
    long RowVersion,
    Guid? BranchId = null,
    long? OriginSeq = null);
