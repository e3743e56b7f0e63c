using Pellenex.Application.Services.Catalog;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Menü i18n için ortak kod katalogu: diller, alerjenler ve etiketler, kod normalize
/// yardımcıları ve çevrilebilir alanların sınırları.
/// </summary>
public static class MenuI18nCodes
{
    /// <summary>İzinli diller (İngilizce/Almanca/Rusça/Fransızca; sıralama sabit).</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("ru", "Русский"),
        ("fr", "Français"),
    ];

    /// <summary>Varsayılan yayılım dilleri.</summary>
    public static readonly IReadOnlyList<string> DefaultLanguages = ["en", "de", "ru"];

    /// <summary>Sabit alerjen katalogu (14 kalem, kod+ad).</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Allergens =
    [
        ("gluten", "Gluten içeren tahıllar"),
        ("crustaceans", "Kabuklu deniz ürünleri"),
        ("eggs", "Yumurta"),
        ("fish", "Balık"),
        ("peanuts", "Yer fıstığı"),
        ("soy", "Soya"),
        ("milk", "Süt ve süt ürünleri"),
        ("nuts", "Sert kabuklu yemişler"),
        ("celery", "Kereviz"),
        ("mustard", "Hardal"),
        ("sesame", "Susam"),
        ("sulphites", "Sülfit"),
        ("lupin", "Acı bakla (lüpen)"),
        ("molluscs", "Yumuşakçalar"),
    ];

    /// <summary>Sabit ürün etiketi katalogu (4 kalem, kod+ad).</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Tags =
    [
        ("vegan", "Vegan"),
        ("vegetarian", "Vejetaryen"),
        ("glutenfree", "Glütensiz"),
        ("spicy", "Acı"),
    ];

    /// <summary>Dil kodu (en/de/ru/fr) izinli mi.</summary>
    public static bool IsLanguage(string code)
        => code is not null && Languages.Any(l => l.Code == code);

    /// <summary>Dil kodlarını normalize eder: izinsiz kod varsa <c>null</c>, aksi hâlde sabit Languages sırasıyla döner.</summary>
    public static IReadOnlyList<string> NormalizeLanguages(IEnumerable<string> codes)
    {
        // A null sequence counts as empty and gives an empty list. Any unknown, blank or null
        // entry makes the whole result null. Duplicates collapse, so ["FR", " en", "en"] gives
        // ["en", "fr"].
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in codes ?? Array.Empty<string>())
        {
            // Trimming and invariant lowercasing let " DE " match "de".
            var normalized = raw?.Trim().ToLowerInvariant();
            if (!IsLanguage(normalized!))
            {
                return null!;
            }

            wanted.Add(normalized!);
        }

        // Output follows the fixed Languages order, not the input order.
        return Languages.Select(l => l.Code).Where(wanted.Contains).ToList();
    }

    /// <summary>
    /// İzinli kod kümesine göre sabit sırada virgülle birleşik dize (bilinmeyen kod <c>null</c>).
    /// <paramref name="allowed"/> Allergens/Tags gibi <c>(code,name)</c> çiftleriyle verilir.
    /// </summary>
    public static string NormalizeCodes(
        IEnumerable<string> codes,
        IReadOnlyList<(string Code, string Name)> allowed)
    {
        // Same rules as NormalizeLanguages, but the result is a comma-joined string. null means
        // rejected and "" means no codes were given. For example, ["Milk", "gluten", "milk"] with
        // Allergens gives "gluten,milk".
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in codes ?? Array.Empty<string>())
        {
            var normalized = raw?.Trim().ToLowerInvariant();
            if (normalized is null || allowed.All(a => a.Code != normalized))
            {
                return null!;
            }

            wanted.Add(normalized!);
        }

        // Order follows the allowed list, so equal sets always produce the same string.
        return string.Join(',', allowed.Select(a => a.Code).Where(wanted.Contains));
    }

    /// <summary>Virgülle birleşik kodlar → trimli liste (boş dize → boş liste).</summary>
    public static IReadOnlyList<string> Split(string csv)
        => string.IsNullOrWhiteSpace(csv)
            ? Array.Empty<string>()
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Çevrilen ürün alanlarının sabit sınırları.</summary>
    public const int MaxName = 120, MaxDescription = 500;

    /// <summary>Çevrilebilir varlık tipleri.</summary>
    public static readonly IReadOnlySet<string> EntityTypes = new HashSet<string>(
        ["product", "category", "modifier_group", "modifier_option"], StringComparer.Ordinal);
}

public sealed record I18nEntityDto(
    string EntityType,
    Guid EntityId,
    string Name,
    string Description,
    string Parent);
