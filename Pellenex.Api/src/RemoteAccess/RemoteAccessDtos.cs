namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// LAN sertifikası ve Uzak Erişim ağ ayarlarının şekilleri.
/// </summary>
public sealed record NetworkConfiguredDto(bool LanCertEnabled, bool RemoteAccessEnabled);

/// <summary>
/// Both fields are nullable, so an omitted value stays null rather than becoming false.
/// </summary>
public sealed record NetworkSettingsRequest(bool? LanCertEnabled, bool? RemoteAccessEnabled);
