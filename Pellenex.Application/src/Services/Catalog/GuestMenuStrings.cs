/*
 * Maps fixed guest-menu UI keys, canonical allergen codes and lifestyle-tag codes to display text
 * in five languages, plus icons for the allergen and tag codes. Allergen and tag lookups first
 * find the code's position in the matching MenuI18nCodes list, then read that same position from
 * the per-language name array and the icon array. Every array here must therefore keep the order
 * of its MenuI18nCodes list, and a code added there needs an entry at the same position in each
 * array. Unknown languages fall back to Turkish, and unknown codes come back unchanged as names or
 * as an empty icon. LanguageName hardcodes the Turkish name and reads every other name from
 * MenuI18nCodes.Languages; a missing code there yields a default tuple with a null Name, so the
 * raw code is returned.
 */
namespace Pellenex.Application.Services.Catalog;

// Static interface translations for the public /qr guest menu: a hardcoded en/tr/de/ru/fr dictionary of fixed
// UI strings. Language names are shown in their OWN language; allergen and lifestyle-tag names are localized
// (indexed consistently with MenuI18nCodes.Allergens / MenuI18nCodes.Tags). Unknown values fall back to the raw code.
public static class GuestMenuStrings
{
    // ui[lang][key] -> label
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Ui =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["tr"] = new Dictionary<string, string>
            {
                ["menu"] = "Menü", ["version"] = "Menü sürümü", ["updated"] = "güncellendi",
                ["categories"] = "Kategoriler", ["optional"] = "isteğe bağlı", ["unavailable"] = "Şu an yok",
                ["vat"] = "Fiyatlara KDV dahildir.", ["printed"] = "Basılı fiyat listesini garsonunuzdan isteyebilirsiniz.",
                ["contains"] = "İçerir", ["traces"] = "İz miktarda içerebilir",
                ["filters"] = "Süzgeçler", ["language"] = "Dil", ["apply"] = "Uygula", ["clear"] = "Temizle",
                ["only"] = "Yalnız göster", ["without"] = "Şunları içermeyenler",
                ["filternote"] = "Süzgeç yalnız alerjen bilgisi girilmiş ürünleri gösterir.",
                ["empty"] = "Menüde şu an gösterilecek ürün yok.", ["nomatch"] = "Seçilen süzgeçlere uyan ürün yok.",
                ["allergennote"] = "Alerjen bilgisi bilgilendirme amaçlıdır; şüphe durumunda garsonunuza danışın.",
            },
            ["en"] = new Dictionary<string, string>
            {
                ["menu"] = "Menu", ["version"] = "Menu version", ["updated"] = "updated",
                ["categories"] = "Categories", ["optional"] = "optional", ["unavailable"] = "Currently unavailable",
                ["vat"] = "Prices include VAT.", ["printed"] = "You can ask your waiter for the printed price list.",
                ["contains"] = "Contains", ["traces"] = "May contain traces of",
                ["filters"] = "Filters", ["language"] = "Language", ["apply"] = "Apply", ["clear"] = "Clear",
                ["only"] = "Show only", ["without"] = "Without",
                ["filternote"] = "Filters only show dishes with allergen information.",
                ["empty"] = "There are no items to show right now.",
                ["nomatch"] = "No items match the selected filters.",
                ["allergennote"] = "Allergen information is provided for guidance; please ask your waiter if in doubt.",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["menu"] = "Speisekarte", ["version"] = "Kartenversion", ["updated"] = "aktualisiert",
                ["categories"] = "Kategorien", ["optional"] = "optional", ["unavailable"] = "Derzeit nicht verfügbar",
                ["vat"] = "Preise inklusive MwSt.", ["printed"] = "Die gedruckte Preisliste erhalten Sie bei Ihrem Kellner.",
                ["contains"] = "Enthält", ["traces"] = "Kann Spuren enthalten von",
                ["filters"] = "Filter", ["language"] = "Sprache", ["apply"] = "Anwenden", ["clear"] = "Zurücksetzen",
                ["only"] = "Nur anzeigen", ["without"] = "Ohne",
                ["filternote"] = "Der Filter zeigt nur Gerichte mit Allergenangaben.",
                ["empty"] = "Derzeit sind keine Artikel vorhanden.", ["nomatch"] = "Keine Artikel entsprechen den gewählten Filtern.",
                ["allergennote"] = "Allergenangaben dienen der Orientierung; im Zweifel fragen Sie bitte Ihren Kellner.",
            },
            ["ru"] = new Dictionary<string, string>
            {
                ["menu"] = "Меню", ["version"] = "Версия меню", ["updated"] = "обновлено",
                ["categories"] = "Категории", ["optional"] = "по желанию", ["unavailable"] = "Сейчас нет в наличии",
                ["vat"] = "Цены включают НДС.", ["printed"] = "Печатный прайс-лист можно попросить у официанта.",
                ["contains"] = "Содержит", ["traces"] = "Может содержать следы",
                ["filters"] = "Фильтры", ["language"] = "Язык", ["apply"] = "Применить", ["clear"] = "Сбросить",
                ["only"] = "Показать только", ["without"] = "Без",
                ["filternote"] = "Фильтр показывает только блюда с данными об аллергенах.",
                ["empty"] = "Сейчас нет позиций для показа.", ["nomatch"] = "Нет блюд, подходящих под выбранные фильтры.",
                ["allergennote"] = "Информация об аллергенах носит справочный характер; при сомнениях спросите официанта.",
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["menu"] = "Menu", ["version"] = "Version du menu", ["updated"] = "mis à jour",
                ["categories"] = "Catégories", ["optional"] = "facultatif", ["unavailable"] = "Indisponible",
                ["vat"] = "Prix TVA incluse.", ["printed"] = "Vous pouvez demander la carte imprimée à votre serveur.",
                ["contains"] = "Contient", ["traces"] = "Peut contenir des traces de",
                ["filters"] = "Filtres", ["language"] = "Langue", ["apply"] = "Appliquer", ["clear"] = "Effacer",
                ["only"] = "Afficher seulement", ["without"] = "Sans",
                ["filternote"] = "Le filtre n'affiche que les plats avec information sur les allergènes.",
                ["empty"] = "Aucun article à afficher pour le moment.",
                ["nomatch"] = "Aucun article ne correspond aux filtres choisis.",
                ["allergennote"] = "Les informations sur les allergènes sont données à titre indicatif ; en cas de doute, demandez à votre serveur.",
            },
        };

    // Allergen localized names, index-aligned with MenuI18nCodes.Allergens.
    private static readonly IReadOnlyDictionary<string, string[]> AllergenNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["tr"] = ["Gluten", "Kabuklu deniz ürünleri", "Yumurta", "Balık", "Yer fıstığı", "Soya", "Süt", "Sert kabuklu yemişler", "Kereviz", "Hardal", "Susam", "Sülfit", "Acı bakla", "Yumuşakçalar"],
        ["en"] = ["Gluten", "Crustaceans", "Eggs", "Fish", "Peanuts", "Soy", "Milk", "Tree nuts", "Celery", "Mustard", "Sesame", "Sulphites", "Lupin", "Molluscs"],
        ["de"] = ["Gluten", "Krebstiere", "Eier", "Fisch", "Erdnüsse", "Soja", "Milch", "Schalenfrüchte", "Sellerie", "Senf", "Sesam", "Sulfite", "Lupinen", "Weichtiere"],
        ["ru"] = ["Глютен", "Ракообразные", "Яйца", "Рыба", "Арахис", "Соя", "Молоко", "Орехи", "Сельдерей", "Горчица", "Кунжут", "Сульфиты", "Люпин", "Моллюски"],
        ["fr"] = ["Gluten", "Crustacés", "Œufs", "Poisson", "Arachides", "Soja", "Lait", "Fruits à coque", "Céleri", "Moutarde", "Sésame", "Sulfites", "Lupin", "Mollusques"],
    };

    // Lifestyle-tag localized names, index-aligned with MenuI18nCodes.Tags.
    private static readonly IReadOnlyDictionary<string, string[]> TagNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["tr"] = ["Vegan", "Vejetaryen", "Glütensiz", "Acı"],
        ["en"] = ["Vegan", "Vegetarian", "Gluten-free", "Spicy"],
        ["de"] = ["Vegan", "Vegetarisch", "Glutenfrei", "Scharf"],
        ["ru"] = ["Веган", "Вегетарианское", "Без глютена", "Острое"],
        ["fr"] = ["Végétalien", "Végétarien", "Sans gluten", "Épicé"],
    };

    // Non-text marker per canonical allergen code, index-aligned with MenuI18nCodes.Allergens.
    private static readonly string[] AllergenIcons =
        ["🌾", "🦐", "🥚", "🐟", "🥜", "🫘", "🥛", "🌰", "🥬", "🟡", "⚪", "🍷", "🌼", "🐚"];

    /// <summary>
    /// Index-aligned with MenuI18nCodes.Tags. The gluten-free marker is two emoji placed side by
    /// side. The pepper ends in U+FE0F, the variation selector that asks for emoji rather than
    /// plain-text presentation.
    /// </summary>
    private static readonly string[] TagIcons = ["🌱", "🥕", "🚫🌾", "🌶\uFE0F"];

    /// <summary>Localized UI label (falls back to the Turkish label).</summary>
    public static string Ui_(string lang, string key)
    {
        // An unsupported language such as "es" uses the Turkish dictionary rather than failing. A
        // null lang is not covered, because Dictionary.TryGetValue throws ArgumentNullException on
        // a null key.
        var dict = Ui.TryGetValue(lang, out var d) ? d : Ui["tr"];
        // There is a second fallback per key: a key missing from the chosen language is read from
        // Turkish. A key missing from Turkish as well makes the indexer throw
        // KeyNotFoundException, so every new key must exist at least in "tr". For example,
        // Ui_("es", "vat") returns the Turkish VAT sentence.
        return dict.GetValueOrDefault(key) ?? Ui["tr"][key];
    }

    /// <summary>Localized allergen name for a canonical code (falls back to the raw code).</summary>
    public static string Allergen(string lang, string code)
    {
        // The result is the position of the code in the canonical allergen list. This position is
        // the shared index into AllergenNames and AllergenIcons.
        var i = IndexOf(MenuI18nCodes.Allergens, code);
        // A non-canonical code is shown as it is, so Allergen("en", "xyz") returns "xyz" instead
        // of throwing.
        if (i < 0) return code;
        // An unknown language reads the Turkish array. The same index selects the name in every
        // language: if the code sits at position 2, "en" gives "Eggs" and "de" gives "Eier".
        return (AllergenNames.TryGetValue(lang, out var names) ? names : AllergenNames["tr"])[i];
    }

    /// <summary>All allergen codes with a marker icon and their localized label per language (for the chip bars).</summary>
    public static IReadOnlyList<(string Code, string Icon, IReadOnlyDictionary<string, string> Label)> AllergenLabels() =>
        MenuI18nCodes.Allergens.Select((a, i) => (
            a.Code,
            AllergenIcons[i],
            (IReadOnlyDictionary<string, string>)AllergenNames.ToDictionary(kv => kv.Key, kv => kv.Value[i]))).ToList();

    /// <summary>Non-text marker for a canonical allergen code (empty for a non-canonical code).</summary>
    public static string AllergenIcon(string code)
    {
        // Icons do not depend on language, so only the code's position is needed.
        var i = IndexOf(MenuI18nCodes.Allergens, code);
        // Unlike Allergen, an unknown code yields an empty string and not the code itself. Callers
        // can then render no marker at all.
        return i < 0 ? "" : AllergenIcons[i];
    }

    /// <summary>Localized lifestyle-tag name for a canonical tag code (falls back to the raw code).</summary>
    public static string Tag(string lang, string code)
    {
        // The code is looked up in the tag list, not the allergen list, so an allergen code passed
        // here is treated as unknown.
        var i = IndexOf(MenuI18nCodes.Tags, code);
        // An unknown tag code falls back to the raw code, as Allergen does.
        if (i < 0) return code;
        // The Turkish array is used when the language is missing. The position found in
        // MenuI18nCodes.Tags picks the entry, e.g. position 3 gives "Spicy" in "en" and "Scharf"
        // in "de".
        return (TagNames.TryGetValue(lang, out var names) ? names : TagNames["tr"])[i];
    }

    /// <summary>Non-text marker for a canonical lifestyle-tag code (empty for a non-canonical code).</summary>
    public static string TagIcon(string code)
    {
        // TagIcons shares this index, so its order must match MenuI18nCodes.Tags exactly.
        var i = IndexOf(MenuI18nCodes.Tags, code);
        // An empty string for an unknown code lets the caller skip the marker without a null
        // check.
        return i < 0 ? "" : TagIcons[i];
    }

    /// <summary>Language name in its OWN language (e.g. "de" -> "Deutsch"); falls back to the raw code.</summary>
    public static string LanguageName(string code) =>
        code == "tr" ? "Türkçe" : MenuI18nCodes.Languages.FirstOrDefault(l => l.Code == code).Name ?? code;

    /// <summary>
    /// Linear search with an exact, case-sensitive string comparison, so "Gluten" and "gluten"
    /// count as different codes. If a code appears twice, the first position wins. This keeps each
    /// lookup on the same index as the name and icon arrays.
    /// </summary>
    private static int IndexOf(IReadOnlyList<(string Code, string Name)> list, string code)
    {
        // The lists are small, so a plain loop is enough and no lookup table has to be kept in
        // sync.
        for (var i = 0; i < list.Count; i++) if (list[i].Code == code) return i;
        // -1 is the sentinel every caller checks before using the index to read an array.
        return -1;
    }
}
