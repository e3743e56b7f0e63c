using System.Net;

namespace Pellenex.Api.LanCert;

/// <summary>Lisans sunucusunun LAN sertifika API'si.</summary>
public interface ILanCertClient
{
    Task<LanIpResult> UpdateIpAsync(string lanIp, CancellationToken ct);
    Task<LanCertOrder> RequestAsync(byte[] csrDer, string lanIp, CancellationToken ct);
    Task<LanCertOrder> PollAsync(string orderId, CancellationToken ct);
    Task ReleaseAsync(CancellationToken ct);
}

/// <summary>LAN sertifika durumunun, genel zincirin ve bekleyen anahtarın kalıcı deposu.</summary>
public interface ILanCertStore
{
    LanState LoadState();
    void SaveState(LanState state);
    (string ChainPem, byte[] Key)? LoadPublic();
    void SavePublic(string chainPem, byte[] key);
    byte[]? LoadPendingKey();
    void SavePendingKey(byte[] key);
    void ClearPendingKey();
}

/// <summary>Makinenin IPv4 arayüzlerini listeler.</summary>
public interface ILanInterfaceProvider
{
    IReadOnlyList<LanInterface> Enumerate();
}

/// <summary>Ana makine adının LAN IP'sine çözülüp çözülmediğini yoklar.</summary>
public interface IRebindProbe
{
    Task<(bool Ok, string? Reason)> CheckAsync(string hostname, IPAddress expected, CancellationToken ct);
}

/// <summary>Makineye bağlı lisans token'ı ve makine kimliği.</summary>
public interface ILanLicenseTokenSource
{
    string MachineId { get; }
    Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct);
}

/// <summary>Sunulan sertifikanın türü.</summary>
public enum TlsMode
{
    SelfSigned,
    Public
}

/// <summary>Bir arayüzün tek IPv4 adresi.</summary>
public sealed record LanInterface(string Name, IPAddress Address, bool HasGateway, bool IsWireless);

/// <summary>LAN sertifikasının kalıcı durumu.</summary>
public sealed class LanState
{
    public string? ServerId { get; set; }
    public string? Hostname { get; set; }
    public int HostnameGeneration { get; set; }
    public string? LastIp { get; set; }
    public DateTime? LastIpPostUtc { get; set; }
    public string? PendingOrderId { get; set; }
}
