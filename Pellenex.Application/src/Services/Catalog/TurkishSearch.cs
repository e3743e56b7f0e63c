namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Türkçe-duyarlı metin arama yardımcısı. Türkçe İ/ı/Ş/ş/Ğ/ğ/Ö/ö/Ü/ü/Ç/ç harfleri ASCII'ye
/// indirilir; hem indekslenen hem aranan metin önce <see cref="Fold"/> ile katlanır,
/// LIKE deseni de oradan üretilir.
/// </summary>
public static class TurkishSearch
{
    private const string From = "İIıŞşĞğÜüÖöÇç";
    private const string To = "iiissgguuoocc";

    /// <summary>Metindeki TR harflerini katlar, diğerlerini küçük harfe çevirir. null/empty → boş dize.</summary>
    public static string Fold(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var idx = From.IndexOf(chars[i]);
            // Example: "IŞIK" becomes "isik", with the K lowered invariantly.
            chars[i] = idx >= 0 ? To[idx] : char.ToLowerInvariant(chars[i]);
        }
        return new string(chars);
    }

    /// <summary>
    /// Serbest metinden (boşlukla ayrılmış sözcükler) katlanmış LIKE desenleri üretir;
    /// alanların katlanmış karşılığı üzerinde eşleşir.
    /// En çok maxTokens sözcük kullanılır (aşırı uzun/çok parçalı sorguya karşı tavan).
    /// </summary>
    public static IReadOnlyList<string> LikePatterns(string? search, int maxTokens = 5)
    {
        if (string.IsNullOrWhiteSpace(search)) return Array.Empty<string>();
        // A null separator splits on any whitespace. Only the first maxTokens words are kept, so 0
        // gives an empty list.
        return search
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Take(maxTokens)
            // LIKE özel karakterleri (\, %, _) kaçışlanır.
            .Select(t => "%" + Fold(t).Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%")
            .ToList();
    }
}
