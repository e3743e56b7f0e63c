/*
 * Immutable records that describe the JSON bodies for pairing a device, issuing a device token,
 * PIN login and revocation, plus the payload encoded into the pairing QR code. In that QR payload,
 * the optional trailing fields are left out of the JSON whenever they are null.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Api.Endpoints;

// ----- Request / response shapes -------------------------------------------

public sealed record PairDeviceRequest(
    string Code,
    string DeviceName,
    string Platform,
    string AppVersion);

/// <summary>
/// The DeviceId and DeviceSecret here have the same types as the pair that PairDeviceResponse
/// returns.
/// </summary>
public sealed record IssueDeviceTokenRequest(Guid DeviceId, string DeviceSecret);

/// <summary>
/// Pin is a string, so any leading zeros are kept.
/// </summary>
public sealed record DeviceLoginRequest(Guid UserId, string Pin);

/// <summary>
/// Reason is nullable, so a revocation request can be sent without one.
/// </summary>
public sealed record RevokeDeviceRequest(string? Reason);

/// <summary>
/// JSON payload encoded into the pairing QR code.
/// </summary>
public sealed record PairingQrPayload(
    int V,
    IReadOnlyList<string> Hosts,
    int HttpsPort,
    string CertSha256,
    string Code,
    DateTime ExpiresAtUtc,
    string BranchName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Hostname = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TlsMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ServerId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? HostnameGeneration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RemoteHostname = null);

/// <summary>
/// Kind is a plain string, not an enum.
/// </summary>
public sealed record PairDeviceResponse(
    Guid DeviceId,
    string DeviceSecret,
    Guid BranchId,
    string BranchName,
    string Kind);
