/*
 * Immutable records that carry device token, device management, server info and draft takeover
 * data. They hold values only, with no behavior of their own.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Api.Endpoints;

public sealed record DeviceTokenResponse(string DeviceToken, DateTime ExpiresAtUtc);

/// <summary>
/// Null values in these nullable fields are still written out, unlike in ServerInfoResponse.
/// </summary>
public sealed record DeviceManagementResponse(
    Guid Id,
    string Name,
    string Kind,
    string Platform,
    string AppVersion,
    Guid BranchId,
    DateTime PairedAtUtc,
    string PairedByName,
    DateTime? LastSeenAtUtc,
    DateTime? RevokedAtUtc,
    string? RevokeReason);

/// <summary>
/// The five optional members at the end are left out of System.Text.Json output when null, so a
/// response that leaves them unset holds only the hosts, port and certificate fields.
/// </summary>
public sealed record ServerInfoResponse(
    IReadOnlyList<string> Hosts,
    int HttpsPort,
    string CertSha256,
    DateTime? CertNotAfterUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hostname = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HostnameGeneration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ServerId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TlsMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RemoteHostname = null);

public sealed record RecordDraftTakeoverRequest(
    Guid FromUserId,
    Guid? TableId,
    string LocalDraftId,
    int ItemCount,
    string? Reason);
