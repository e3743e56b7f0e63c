using System;

namespace Pellenex.Realtime.Contracts;

/// <summary>
/// Versioned wrapper for every event pushed to clients.
/// </summary>
public sealed record RealtimeEnvelope(
    Guid MessageId,
    string AggregateType,
    Guid AggregateId,
    string Operation,
    string PayloadJson,
    DateTime OccurredAtUtc,
    long RowVersion,
    Guid? TenantId = null);
