namespace Pellenex.Api.RemoteAccess;

/// <summary>Servis açılışında geçerli olan ağ ayarları.</summary>
public sealed record NetworkStartupState(bool LanCertEnabled, bool RemoteAccessEnabled);
