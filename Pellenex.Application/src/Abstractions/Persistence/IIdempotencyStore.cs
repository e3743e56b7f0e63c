namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>Records processed requests so a repeated request returns the first result.</summary>
public interface IIdempotencyStore
{
    /// <summary>
    /// Null when this operation and request id have no recorded result yet.
    /// </summary>
    Task<IdempotencyRecord?> TryGetAsync(string operation, Guid requestId, CancellationToken ct = default);

    /// <summary>
    /// actorUserId follows ct, so pass it by name.
    /// </summary>
    Task RecordAsync(string operation, Guid requestId, string payloadHash, Guid resultId,
        CancellationToken ct = default, Guid? actorUserId = null);

    Task<CommandRecord?> TryGetByRequestIdAsync(Guid requestId, CancellationToken ct = default);
}
