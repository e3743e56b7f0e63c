namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Admin→Beállítĺsok→Kiosk-mĂłd oldal szĂĄmĂĄra â raw JSON + scalar mezĹk.</summary>
public sealed class KioskSettingsRow
{
    public bool Enabled { get; set; }
    public string WelcomeText { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 60 seconds, so a row built without stored settings still has a timeout.
    /// </summary>
    public int IdleSeconds { get; set; } = 60;
    /// <summary>JSON array csak; "[]" = minden elĂŠrhetĹ.</summary>
    public string LanguagesJson { get; set; } = "[]";
    /// <summary>JSON array csak; "[]" = minden At&nbsp;vagy&nbsp;kat&nbsp;lĂĄthatĂł.</summary>
    public string CategoryIdsJson { get; set; } = "[]";
}
