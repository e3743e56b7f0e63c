namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// Yalnızca panele gönderilen görünüm. Token hiçbir zaman burada durmaz.
/// </summary>
public sealed record RemoteAccessStatusDto(bool Enabled, string State, string? Hostname, string? LastError, bool Connected);

/// <summary>
/// Uzak erişimin canlı durumu; Ayarlar'da gösterilir.
/// Thread-safe: arka plan görevi Set eder, HTTP isteği Snapshot okur.
/// </summary>
public sealed class RemoteAccessStatus
{
    private readonly object _gate = new();
    private string _state;
    private string? _hostname;
    private string? _lastError;
    private bool _connected;

    public RemoteAccessStatus(bool enabled)
    {
        // Until the worker reports, an enabled feature shows "starting".
        _state = enabled ? "starting" : "disabled";
        Enabled = enabled;
    }

    public bool Enabled { get; }

    /// <summary>Panelin gösterdiği public adı okur; uzak erişim kapalıyken null döner.</summary>
    public string? Hostname { get { lock (_gate) return Enabled ? _hostname : null; } }

    /// <summary>Adı yalnız geçerli bir hostname ise tutar; değilse temizler.</summary>
    public void SetHostname(string? hostname)
    {
        lock (_gate) _hostname = RemoteHostnamePolicy.IsValid(hostname) ? hostname : null;
    }

    public void Set(string state, string? error = null)
    {
        lock (_gate)
        {
            _state = state;
            // A null error keeps the last message, so a following "retrying" still shows why the
            // attempt failed.
            if (error is not null) _lastError = error;
            // The connected flag always follows the state name, and reaching "connected" clears
            // the last error.
            _connected = state == "connected";
            if (_connected) _lastError = null;
        }
    }

    /// <summary>
    /// cloudflared bağlantısının açıldığını ya da düştüğünü bildirir. Bağlanınca hata temizlenir;
    /// bağlıyken düşerse durum yeniden bağlanıyor olur.
    /// </summary>
    public void SetConnected(bool connected)
    {
        lock (_gate)
        {
            _connected = connected;
            if (connected)
            {
                _state = "connected";
                _lastError = null;
            }
            else if (_state == "connected")
            {
                // A drop only steps back from "connected", so an "error" or "retrying" state and
                // its message are kept.
                _state = "connecting";
            }
        }
    }

    public RemoteAccessStatusDto Snapshot()
    {
        // The hostname is hidden while the feature is disabled, the same as the Hostname property.
        lock (_gate) return new RemoteAccessStatusDto(Enabled, _state, Enabled ? _hostname : null, _lastError, _connected);
    }
}
