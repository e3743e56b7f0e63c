namespace Pellenex.Api.RemoteAccess;

/// <summary>Kalıcı ayar dosyasındaki ağ değerleri; null = dosyada belirtilmemiş.</summary>
public sealed record NetworkSettings(bool? LanCertEnabled, bool? RemoteAccessEnabled)
{
    /// <summary>
    /// Both values are unspecified, so every field falls back to the startup state.
    /// </summary>
    public static NetworkSettings Empty { get; } = new(null, null);
}
