namespace Pellenex.Application.Services.Kiosk;

/// <summary>
/// Read-only projection of everything the customer-facing kiosk needs to render
/// the store menu: kiosk settings, business name, menu version, the available
/// languages, the menu categories, the combos and the allergen legend.
/// </summary>
public sealed record KioskMenuDto(
    KioskSettingsDto Settings,
    string BusinessName,
    int MenuVersion,
    IReadOnlyList<string> Languages,
    IReadOnlyList<Catalog.GuestMenuCategory> Categories,
    IReadOnlyList<Catalog.ComboDto> Combos,
    IReadOnlyList<KioskAllergenLabel> AllergenLabels);
