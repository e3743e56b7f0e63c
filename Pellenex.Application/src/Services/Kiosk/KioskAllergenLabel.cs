namespace Pellenex.Application.Services.Kiosk;

/// <summary>
/// One row of the allergen legend rendered next to the menu on the kiosk.
/// Names is keyed by language code.
/// </summary>
public sealed record KioskAllergenLabel(
    string Code,
    string Icon,
    IReadOnlyDictionary<string, string> Names);
