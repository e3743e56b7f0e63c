/*
 * Result of a relay connection test shown on the settings screen.
 */
namespace Pellenex.Integrations.Yemeksepeti.Settings;

public sealed record YemeksepetiConnectionResult(bool Ok, string Message, string? RemoteId);
