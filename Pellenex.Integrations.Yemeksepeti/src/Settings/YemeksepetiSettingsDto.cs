/*
 * Settings exchanged with the screen; RelayKey carries the mask, empty, or a new key.
 */
namespace Pellenex.Integrations.Yemeksepeti.Settings;

public sealed record YemeksepetiSettingsDto(
    bool Enabled,
    string RelayUrl,
    string RelayKey,
    int TimeoutSn = 15,
    int PrepMinutes = 20,
    DateTime? LastPollUtc = default,
    string? LastError = default);
