/*
 * Stored Yemeksepeti integration settings for one branch. In memory, RelayKey is the unprotected
 * key, because SaveAsync protects it again before every write.
 */
using Pellenex.Integrations.Yemeksepeti.Relay;

namespace Pellenex.Integrations.Yemeksepeti.Settings;

public sealed class YemeksepetiSettings
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public bool Enabled { get; set; }
    public string RelayUrl { get; set; } = "";
    public string RelayKey { get; set; } = "";
    public int TimeoutSn { get; set; } = 15;
    public int PrepMinutes { get; set; } = 20;

    public long LastSeq { get; set; }
    public DateTime? LastPollUtc { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// This only checks for non-empty strings. SaveAsync trims the values, so a key made only of
    /// spaces is stored as empty.
    /// </summary>
    public bool HasConnection => RelayUrl.Length > 0 && RelayKey.Length > 0;

    /// <summary>
    /// TimeoutSn becomes RelayConnection.TimeoutSeconds.
    /// </summary>
    public RelayConnection ToConnection() => new(RelayUrl, RelayKey, TimeoutSn);
}
