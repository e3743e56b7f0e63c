namespace Pellenex.Api.LanCert;

/// <summary>Cihazın sunucuya bağlanırken kullanacağı uç nokta bilgileri.</summary>
public sealed record DeviceEndpointResponse(
    string Hostname,
    int HostnameGeneration,
    string ServerId,
    string TlsMode,
    System.Collections.Generic.IReadOnlyList<string> Hosts,
    int HttpsPort,
    string? RemoteHostname = null,
    string? CertSha256 = null);
