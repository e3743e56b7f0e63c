namespace Pellenex.Api.RemoteAccess;

using Pellenex.Api.LanCert;

/// <summary>
/// Ağ ayarları sekmesi için tek okuma: LAN sertifikası, internetten erişim durumu, host adları, HTTPS portu,
/// yapılandırılmış değerler ve yeniden başlatma gereksinimi.
/// </summary>
public sealed record NetworkStatusResponse(
    LanCertStatusDto LanCert,
    RemoteAccessStatusDto Remote,
    IReadOnlyList<string> Hosts,
    int HttpsPort,
    NetworkConfiguredDto Configured,
    bool RestartRequired);
