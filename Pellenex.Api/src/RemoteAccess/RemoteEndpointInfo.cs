using Pellenex.Api.LanCert;

namespace Pellenex.Api.RemoteAccess;

/// <summary>Uzak erişim uç nokta bilgisi: etkinlik, hostname ve sunucu kimliği.</summary>
public sealed class RemoteEndpointInfo
{
    private readonly Lazy<string> _fallbackServerId;

    private RemoteAccessStatus _status;
    private LanEndpointInfo _lanStatus;

    public RemoteEndpointInfo(RemoteAccessStatus status, LanEndpointInfo lan, Func<string> serverIdFallback)
    {
        _status = status;
        _lanStatus = lan;
        // Lazy runs the fallback at most once. It runs only when ServerId is read while the LAN id
        // is null and remote access is enabled.
        _fallbackServerId = new Lazy<string>(serverIdFallback);
    }

    /// <summary>İnternetten erişim etkin mi.</summary>
    public bool Enabled => _status.Enabled;

    /// <summary>Uzak hostname.</summary>
    public string? Hostname => _status.Hostname;

    /// <summary>LAN sunucu kimliği; yoksa ve erişim etkinse ilk kullanımda hesaplanan yedek kimlik.</summary>
    public string? ServerId => _lanStatus.ServerId ?? (Enabled ? _fallbackServerId.Value : null);
}
