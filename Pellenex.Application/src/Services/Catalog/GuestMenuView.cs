namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Misafir/QR menüsü isteğinin çözümlenmiş hali: dil ön-seçimi,
/// süzme (uygun/hariç) ve dışarıya verilen bağlantıların tabanı.
/// Sorgu parametreleriyle dolar (<see cref="From"/>); anonim
/// uçtan geldiği için oturum/deviceId taşınmaz — filtre her zaman
/// parametreyle gelir.
/// </summary>
public sealed record GuestMenuView(
    string Lang,
    IReadOnlySet<string> Tags,
    IReadOnlySet<string> Exclude,
    string? LinkBase)
{
    /// <summary>Ne lang ne tags ne exclude — ham, geriye dönük davranış.</summary>
    public static GuestMenuView Default { get; } = new("tr", new HashSet<string>(), new HashSet<string>(), null);

    /// <summary>
    /// Default has no tags and no exclusions, so its HasFilter is false.
    /// </summary>
    public bool HasFilter => Tags.Count > 0 || Exclude.Count > 0;

    /// <summary>
    /// Dil önceliği: açık 'lang' sorgu parametresi (menünün sunduğu dille
    /// eşleşmiyorsa tr'ye düşer) → Accept-Language'in menünün sunduğu ilk
    /// dili → tr. Tag/hariç listeleri yalnızca bilinen kodlarla sınırlanır;
    /// bilinmeyen kod süzgeci etkisiz bırakmaz.
    /// </summary>
    public static GuestMenuView From(
        GuestMenu menu,
        string? lang,
        string? acceptLanguage,
        IEnumerable<string> tags,
        IEnumerable<string> exclude,
        string? linkBase)
    {
        // A menu with null Languages is treated as offering none, so only tr can be resolved.
        var available = menu.Languages ?? Array.Empty<string>();
        var resolved = "tr";
        if (lang is not null)
        {
            // An explicit lang always beats Accept-Language. An unsupported value falls back to
            // tr, not to the header, so lang=xx gives tr.
            resolved = lang == "tr" || available.Contains(lang) ? lang : "tr";
        }
        else if (!string.IsNullOrWhiteSpace(acceptLanguage))
        {
            // At most the first 8 entries are read, in header order. q-weights are dropped rather
            // than sorted, so "en;q=0.1, de" still tries en first.
            foreach (var part in acceptLanguage.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8))
            {
                var code = part.Split(';')[0].Trim().ToLowerInvariant();
                // The region is cut off: "en-US" becomes "en". A one-letter code is kept as it is
                // and matches only if listed.
                if (code.Length >= 2) code = code[..2];
                // tr stops the search even if a later entry is offered.
                if (code == "tr") { resolved = "tr"; break; }
                if (available.Contains(code)) { resolved = code; break; }
            }
        }

        // Only known codes survive, compared ordinally, so case must match exactly. Duplicates
        // collapse into one entry.
        var tagSet = tags
            .Where(x => x is not null && MenuI18nCodes.Tags.Any(a => a.Code == x))
            .Select(x => x!)
            .ToHashSet(StringComparer.Ordinal);
        var excludeSet = exclude
            .Where(v => v is not null && MenuI18nCodes.Allergens.Any(a => a.Code == v))
            .Select(v => v!)
            .ToHashSet(StringComparer.Ordinal);
        return new GuestMenuView(resolved, tagSet, excludeSet, linkBase);
    }
}
