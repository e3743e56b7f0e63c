namespace Pellenex.Application.Services.WebMenu;

/// <summary>Web Menu address-name (<c>slug</c>) rules, so a bad name is
/// caught before the network round-trip.</summary>
public static class WebMenuSlug
{
    /// <summary>Reserved names.</summary>
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(StringComparer.Ordinal)
    {
        "yonetim","api","admin","www","menu","menuler","raltetra","pellenex","ors","test","demo",
        "gomulu","yayinla","gorsel","eksik","destek","indir","kvkk","gizlilik","iletisim","mail",
        "root","static","assets","null","undefined","aktarim"
    };

    public const int MinLength = 3;
    public const int MaxLength = 40;

    /// <summary>Returns a human reason the name is unusable, or <c>null</c> when it's OK. Syntax /
    /// reserved only — <i>availability</i> (taken by someone else) is decided server-side.</summary>
    public static string? Validate(string slug)
    {
        if (string.IsNullOrEmpty(slug)) return "Adres adı zorunludur.";
        // Length is checked before the characters, so a two-character name reports the length
        // rule, even if it also has bad characters.
        if (slug.Length is < MinLength or > MaxLength) return $"Adres adı {MinLength}-{MaxLength} karakter olmalı.";
        foreach (var ch in slug)
        {
            // Only ASCII lowercase, digits and hyphen pass. Uppercase and accented letters are
            // rejected here, not lowered.
            var ok = ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-';
            if (!ok) return "Adres adında yalnız küçük harf (a-z), rakam ve tire kullanılabilir.";
        }
        // The slug is non-empty here, so indexing both ends is safe. Interior hyphens such as
        // "a-b" are allowed.
        if (slug[0] == '-' || slug[^1] == '-') return "Adres adı tire ile başlayamaz ya da bitemez.";
        // Runs last, so only syntactically valid names reach the ordinal lookup.
        if (Reserved.Contains(slug)) return "Adres adı ayrılmış; başka bir ad seçin.";
        return null;
    }
}
