namespace Pellenex.Application.Services.Kiosk;

/// <summary>
/// Self-servis kiosk ayarları.
/// </summary>
public sealed record KioskSettingsDto(
    bool Enabled,
    string? WelcomeText,
    int IdleSeconds,
    IReadOnlyList<string> Languages,
    IReadOnlyList<string> CategoryIds);

/// <summary>Kiosk ayarlarının kısmi güncellemesi.</summary>
public sealed record KioskSettingsInput(
    bool? Enabled,
    string? WelcomeText,
    int? IdleSeconds,
    IReadOnlyList<string>? Languages,
    IReadOnlyList<string>? CategoryIds);
