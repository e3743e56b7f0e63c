using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pellenex.Api.Support;

public sealed class SupportOptions
{
    public const string SectionName = "Support";

    /// <summary>
    /// Support feature switch. On by default; it can be turned off from configuration.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Base URL of the remote-support gateway.
    /// </summary>
    public string BaseUrl { get; set; } = "https://support-gateway.example";

    public string? LicenseKey { get; set; }

    public string? MachineId { get; set; }

    /// <summary>
    /// DEV/SELF-HOST ONLY. By default the base URL is only accepted when it
    /// uses HTTPS; an http:// server is refused. Set true to permit plain-http
    /// traffic (local development).
    /// </summary>
    public bool AllowInsecureServer { get; set; }

    /// <summary>
    /// Returns the configured base URL when it is absolute and uses an allowed
    /// scheme; otherwise null.
    /// </summary>
    public Uri? ValidBaseUri()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && !(AllowInsecureServer && uri.Scheme == Uri.UriSchemeHttp)))
        {
            return null;
        }

        return uri;
    }
}

/// <summary>An error reported by the support gateway.</summary>
public sealed class SupportCloudException : Exception
{
    public SupportCloudException(string code, string message, int http)
        : base(message)
    {
        Code = code;
        Http = http;
    }

    public string Code { get; }

    public int Http { get; }
}

/// <summary>A support ticket.</summary>
public sealed record SupportTicketDto(
    long Id,
    string Subject,
    string Description,
    string RemoteId,
    string DeviceName,
    string Status,
    string CreatedAt,
    string UpdatedAt);

/// <summary>A registered support device.</summary>
public sealed record SupportDeviceDto(
    string RemoteId,
    bool Unattended,
    string UpdatedAt);

/// <summary>Tickets and devices shown together.</summary>
public sealed record SupportOverviewDto(
    IReadOnlyList<SupportTicketDto> Tickets,
    IReadOnlyList<SupportDeviceDto> Devices);

/// <summary>Server acknowledgement of a filed ticket.</summary>
public sealed record SupportTicketCreatedDto(
    long Id,
    string Status,
    string CreatedAt);

/// <summary>Result of registering a device.</summary>
public sealed record SupportDeviceResultDto(
    string RemoteId,
    bool Unattended);

public sealed record CreateSupportTicketRequest(
    string Subject,
    string Description,
    string? RemoteId,
    string? DeviceName,
    bool? Consent);

public sealed record UpdateSupportDeviceRequest(
    string? RemoteId,
    bool? Unattended,
    string? Password,
    string? DeviceName)
{
    /// <summary>
    /// The record's default ToString would list every property, Password included; this override
    /// prints only RemoteId and Unattended, so logging a request never writes the password or the
    /// device name.
    /// </summary>
    public override string ToString()
        => $"UpdateSupportDeviceRequest {{ RemoteId = {RemoteId}, Unattended = {Unattended} }}";
}
