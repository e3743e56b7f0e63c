using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellenex.Integrations.Yemeksepeti.Relay;

/// <summary>
/// Pellenex-side client of the YS relay. Json-node-in/Json-node-out: callers own their typed payload
/// C# classes.
/// </summary>
public interface IYemeksepetiRelayClient
{
    Task<RelayResult<string>> HealthAsync(RelayConnection c, CancellationToken ct = default);
    /// <summary>
    /// The caller passes the page size through limit, and after is the position to read past.
    /// </summary>
    Task<RelayResult<RelayEventPage>> GetEventsAsync(RelayConnection c, long after, int limit, CancellationToken ct = default);
    /// <summary>
    /// Acknowledgement takes a single sequence position rather than a list of event ids.
    /// </summary>
    Task<RelayResult<bool>> AckAsync(RelayConnection c, long upToSeq, CancellationToken ct = default);

    /// <summary>
    /// Accept/reject/cancel onto a 202 queue path — enqueue-and-return.
    /// <paramref name="kind"/> ∈ "accept" | "reject" | "cancel".
    /// </summary>
    Task<RelayResult<bool>> PostCommandAsync(RelayConnection c, string kind, string orderToken, JsonObject body, CancellationToken ct = default);

    /// <summary>Product/option availability toggle.</summary>
    Task<RelayResult<bool>> SetAvailabilityAsync(RelayConnection c, string remoteId, bool available, CancellationToken ct = default);

    /// <summary>Live poll state of one submitted command.</summary>
    Task<RelayResult<RelayCommandState>> GetCommandAsync(RelayConnection c, Guid commandId, CancellationToken ct = default);
}
