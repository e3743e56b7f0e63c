/*
 * Pure static helpers that turn loose theme input into a WebMenuTheme for the web menu. FromPreset
 * builds a small theme from a preset name and one accent colour. FromDesign parses a JSON design
 * document, reads its theme, header and footer objects, and passes each value through a validator.
 * Those are Color, MapFont, Clip, Instagram and Website, which return null for anything unusable
 * rather than throwing. Colours are normalised to lowercase #rrggbb before Luminance,
 * ContrastRatio and Distance parse them, and those three throw on any other shape. Sections whose
 * every field ends up null are dropped from the result.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>
/// Web menü teması için saf yardımcı fonksiyonlar: token eşleme, renk doğrulama, WCAG kontrast hesabı,
/// Instagram/Web alanlarını dar desenle temizleme ve güvenli kırpma.
/// </summary>
public static class WebMenuThemeBuilder
{
    /// <summary>Slogan üst sınırı; her slogan satırı için aynı.</summary>
    public const int MaxSlogan = 40;

    /// <summary>Çalışma saatleri üst sınırı.</summary>
    public const int MaxHours = 60;

    /// <summary>Adres üst sınırı.</summary>
    public const int MaxAddress = 200;

    /// <summary>
    /// DarkInk and LightInk are the only two text colours AutoAccentText can choose.
    /// </summary>
    public const string DarkInk = "#111111";

    public const string LightInk = "#ffffff";

    /// <summary>Hazır tema kalıpları.</summary>
    public static readonly IReadOnlyList<string> Presets = ["gece", "kagit", "minimal", "kontrast"];

    /// <summary>Beyaz listedeki yazı tipi adları.</summary>
    public static readonly IReadOnlyList<string> Fonts =
    [
        "barlow-condensed", "bebas-neue", "anton", "barlow", "inter",
        "space-mono", "dm-mono", "libre-baskerville", "dm-serif-display", "crimson-text",
    ];

    public static readonly IReadOnlyList<string> AccentSwatches =
    [
        "#00baa1", "#1d6b52", "#b7eb79",
        "#a33a1c", "#ffd60a", "#ff8a4c",
        "#2563eb",
    ];

    /// <summary>
    /// Packed 0xRRGGBB values per preset, compared by NearestPreset; the names match Presets.
    /// </summary>
    private static readonly (string Name, int Background, int Text, int Accent)[] PresetColors =
    [
        ("gece",    0x101410, 0xF2F4EC, 0xB7EB79),
        ("kagit",   0xF4EDE0, 0x2B2119, 0xA33A1C),
        ("minimal", 0xFFFFFF, 0x15171A, 0x1D6B52),
        ("kontrast",0x000000, 0xFFFFFF, 0xFFD60A),
    ];

    /// <summary>
    /// Keys are the design document's camelCase font names, matched ignoring case, and the values
    /// are entries of Fonts. MapFont checks this table first.
    /// </summary>
    private static readonly Dictionary<string, string> DesignFonts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["barlowCondensed"] = "barlow-condensed",
        ["barlow"]          = "barlow",
        ["bebasNeue"]       = "bebas-neue",
        ["anton"]           = "anton",
        ["spaceMono"]       = "space-mono",
        ["dmMono"]          = "dm-mono",
        ["dmSerifDisplay"]  = "dm-serif-display",
        ["crimsonText"]     = "crimson-text",
    };

    /// <summary>
    /// Only the full six-digit form passes; three-digit shorthand or an alpha channel is rejected.
    /// </summary>
    private static readonly Regex ColorRegex = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// A handle is 1 to 30 characters of letters, digits, dot and underscore, and it can't start or
    /// end with a dot.
    /// </summary>
    private static readonly Regex InstagramRegex = new("^[A-Za-z0-9_](?:[A-Za-z0-9._]{0,28}[A-Za-z0-9_])?$", RegexOptions.Compiled);

    /// <summary>
    /// An unknown or null preset falls back to "minimal". A valid accent fills Accent and gets a
    /// readable AccentText, while an invalid one leaves Colors null.
    /// </summary>
    public static WebMenuTheme FromPreset(
        string preset, string? accent, bool gradient,
        string? tagline = null, string? legalNote = null, string? logoSha = null)
    {
        var kalip = Presets.Contains(preset ?? "") ? preset : "minimal";
        var backgroundText = Color(accent);
        var colors = backgroundText is null
            ? null
            : new WebMenuThemeColors(null, null, null, null, backgroundText, AutoAccentText(backgroundText));

        var header = tagline is null ? null : new WebMenuThemeHeader(Clip(tagline, MaxTagline), null, null, null);
        var footer = legalNote is null ? null : new WebMenuThemeFooter(null, null, null, Clip(legalNote, MaxLegalNote));

        return new WebMenuTheme(kalip, colors, null, logoSha, gradient, header, footer);
    }

    public const int MaxTagline = 80;
    public const int MaxWelcome = 200;
    public const int MaxFooterNote = 300;
    public const int MaxLegalNote = 300;

    /// <summary>
    /// Serbest biçim metin alanlarının denetimi. Yalnız satır sonu
    /// (<c>\n</c>) denetim karakteri kabul edilir.
    /// </summary>
    public static string? CleanFreeText(string? value, int max, string label, out string? error)
    {
        // error stays null on every path except the two failures, so a null return with a null
        // error means the field was empty.
        error = null;
        if (value is null) return null;
        // CRLF and lone CR become LF before trimming and the length check, so "ab\r\ncd" counts as
        // 5 characters.
        var v = value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (v.Length == 0) return null;
        if (v.Length > max) { error = $"{label} en fazla {max} karakter olabilir."; return null; }
        foreach (var ch in v)
            if (char.IsControl(ch) && ch != '\n') { error = $"{label} denetim karakteri içeremez."; return null; }
        return v;
    }

    /// <summary>
    /// Picks the ink with the higher contrast against the accent; a tie goes to DarkInk.
    /// </summary>
    public static string? AutoAccentText(string accent)
        => ContrastRatio(accent, DarkInk) >= ContrastRatio(accent, LightInk) ? DarkInk : LightInk;

    // ---- Kontrast (WCAG) ----------------------------------------------------

    /// <summary>İki 6 haneli RGB değerinin göreli parlaklıklarının oranı.</summary>
    public static double ContrastRatio(string a, string b)
    {
        // Order doesn't matter because the brighter luminance always goes on top. The 0.05 offsets
        // keep the ratio finite, so it runs from 1 for equal colours to 21 for #ffffff against
        // #000000.
        var (la, lb) = (Luminance(a), Luminance(b));
        var (hi, lo) = la >= lb ? (la, lb) : (lb, la);
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>sRGB gamma doğrusallaştırma sonrası göreli parlaklık (0..1), WCAG 2.x formülü.</summary>
    public static double Luminance(string hex)
    {
        // Each 0–255 channel is scaled to 0..1, then divided by 12.92 at the dark end or raised
        // through the 2.4 power curve above it.
        static double Lin(int c) { var s = c / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        var v = Rgb(hex);
        // Channel weights sum to 1, so #ffffff gives 1 and #000000 gives 0; the hex must already
        // be a valid #rrggbb.
        return 0.2126 * Lin((v >> 16) & 0xFF) + 0.7152 * Lin((v >> 8) & 0xFF) + 0.0722 * Lin(v & 0xFF);
    }

    /// <summary>
    /// Belgenin <c>theme</c> + <c>header</c> + <c>footer</c> bölümünden bir
    /// <c>theme</c> belgesi türetir. Bölüm yoksa veya bozuksa o bölüm <c>null</c> kalır.
    /// </summary>
    public static WebMenuTheme FromDesign(string documentJson, string? logoSha, bool gradient)
    {
        JsonElement root;
        try
        {
            // Blank input is parsed as an empty object, so it yields an all-null theme with preset
            // "minimal" rather than an error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(documentJson) ? "{}" : documentJson);
            // Clone is needed because the document is disposed when the using block ends, and root
            // is read afterwards.
            root = doc.RootElement.Clone();
        }
        catch (JsonException) { return FromPreset("minimal", null, gradient); }
        if (root.ValueKind != JsonValueKind.Object) return FromPreset("minimal", null, gradient);

        var t = Obj(root, "theme");
        var h = Obj(root, "header");
        var f = Obj(root, "footer");

        var bg = Color(Str(t, "bg"));
        var text = Color(Str(t, "text"));
        var accent = Color(Str(t, "accent"));
        var accentText = Color(Str(t, "accentText"));
        // A missing accentText, or one under 4.5:1 contrast with the accent, is replaced by the
        // automatic ink; with no valid accent, accentText is kept as given.
        if (accent is not null && (accentText is null || ContrastRatio(accent, accentText) < 4.5))
            accentText = AutoAccentText(accent);
        var colors = new WebMenuThemeColors(
            Background: bg,
            Surface: Color(Str(t, "bg2")),
            Text: text,
            Muted: Color(Str(t, "text2")),
            Accent: accent,
            AccentText: accentText);

        var fonts = new WebMenuThemeFonts(
            Heading: MapFont(Str(t, "headingFont")),
            Body: MapFont(Str(t, "bodyFont")),
            Price: MapFont(Str(t, "priceFont")));

        // The logo stays on unless header.showLogo is the literal false; a missing, string or
        // numeric value keeps it.
        var showLogo = !(h is { } hv && hv.TryGetProperty("showLogo", out var sl) && sl.ValueKind == JsonValueKind.False);

        var header = new WebMenuThemeHeader(
            Tagline: Clip(Str(h, "subtitle"), MaxTagline),
            SloganLine1: Clip(Str(h, "sloganLine1"), MaxSlogan),
            SloganLine2: Clip(Str(h, "sloganLine2"), MaxSlogan),
            Hours: Clip(Str(h, "hours"), MaxHours));

        var footer = new WebMenuThemeFooter(
            Address: Clip(Str(f, "address"), MaxAddress),
            Instagram: Instagram(Str(f, "social")),
            Website: Website(Str(f, "web")),
            LegalNote: Clip(Str(f, "legal"), MaxLegalNote));

        // The preset comes from nearest colour even when Colors is present. Each other section
        // collapses to null when all its fields are null.
        return new WebMenuTheme(
            Preset: NearestPreset(bg, text, accent),
            Colors: AllNull(colors) ? null : colors,
            Fonts: fonts.Heading is null && fonts.Body is null && fonts.Price is null ? null : fonts,
            Logo: showLogo ? logoSha : null,
            Gradient: gradient,
            Header: header.Tagline is null && header.SloganLine1 is null && header.SloganLine2 is null && header.Hours is null ? null : header,
            Footer: footer.Address is null && footer.Instagram is null && footer.Website is null && footer.LegalNote is null ? null : footer);
    }

    /// <summary>
    /// Renklere en yakın hazır kalıbı seçer; zemin uzaklığı iki kat ağırlıklı sayılır.
    /// </summary>
    public static string NearestPreset(string? background, string? text, string? accent)
    {
        // A colour that is null adds 0 to every preset's distance, so only the given colours
        // decide. The strict < keeps the earlier preset on ties, in PresetColors order. For
        // example, a background of #000000 alone gives "kontrast" a distance of 0.
        if (background is null && text is null && accent is null) return "minimal";
        string best = "minimal";
        var bestDist = double.MaxValue;
        foreach (var (name, bg, tx, ac) in PresetColors)
        {
            var d = 2 * Distance(background, bg) + Distance(text, tx) + Distance(accent, ac);
            if (d < bestDist) { bestDist = d; best = name; }
        }
        return best;
    }

    // ---- Yazı tipi eşlemesi -------------------------------------------------

    public static string? MapFont(string? name)
    {
        // Resolution order is exact design key, then kebab-case whitelist match, then keyword
        // guesses, then "inter". "DM Serif Display" becomes "dm-serif-display" and matches
        // directly. "Playfair Display" misses the first steps and hits "playfair", giving
        // "libre-baskerville". "Open Sans" ends at "inter".
        if (string.IsNullOrWhiteSpace(name)) return null;
        var key = name.Trim();
        if (DesignFonts.TryGetValue(key, out var mapped)) return mapped;

        var kebab = Kebab(key);
        if (Fonts.Contains(kebab)) return kebab;

        if (kebab.Contains("mono") || kebab.Contains("code") || kebab.Contains("courier")) return "dm-mono";
        // The "sans" exclusion keeps names like "sans-serif" from being mapped to a serif face.
        if (kebab.Contains("serif") && !kebab.Contains("sans"))
            return kebab.Contains("display") ? "dm-serif-display" : "libre-baskerville";
        foreach (var s in new[] { "baskerville", "garamond", "playfair", "lora", "merriweather",
                                  "georgia", "times", "crimson", "cormorant" })
            if (kebab.Contains(s)) return "libre-baskerville";
        foreach (var s in new[] { "condensed", "narrow", "bebas", "anton", "oswald", "league", "impact", "compressed" })
            if (kebab.Contains(s)) return "barlow-condensed";
        return "inter";
    }

    /// <summary>
    /// 6 haneli onaltılık değer (<c>#rrggbb</c>) ise küçük harfli olarak
    /// döner, aksi halde <c>null</c>.
    /// </summary>
    public static string? Color(string? value)
    {
        // A valid value comes back trimmed and lowercased, so "#ABCDEF" and " #abcdef" both become
        // "#abcdef".
        var v = value?.Trim();
        if (v is null || !ColorRegex.IsMatch(v)) return null;
        return v.ToLowerInvariant();
    }

    public static string? Instagram(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        // instagram.com/ varsa sonrasını al
        var i = s.IndexOf("instagram.com/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) s = s[(i + "instagram.com/".Length)..];
        // yol ayraçlarından önceki ilk tutamacı al
        var cut = s.IndexOfAny(['/', '?', '#']);
        if (cut >= 0) s = s[..cut];
        s = s.TrimStart('@');
        if (!InstagramRegex.IsMatch(s)) return null;
        return s;
    }

    public static string? Website(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        // Any space, control character or non-ASCII character rejects the whole value.
        if (s.Any(ch => ch <= ' ' || ch > '~')) return null;
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = "https://" + s[7..];
        else if (!s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = "https://" + s;
        if (s.Length > MaxWebsite) return null;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return null;
        // Embedded user info is refused, and the host must contain a dot and end in two or more
        // letters, so "localhost" and bare IPv4 addresses fail.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !HostRegex.IsMatch(uri.Host))
            return null;
        // The prefixed input string is returned, not the parsed Uri's form.
        return s;
    }

    public const int MaxWebsite = 200;

    private static readonly Regex HostRegex = new("^[a-z0-9.-]+\\.[a-z]{2,}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns false for a null argument, so only a constructed, fully empty colour set is treated
    /// as absent.
    /// </summary>
    private static bool AllNull(WebMenuThemeColors c)
        => c is not null &&
           c.Background is null && c.Surface is null && c.Text is null &&
           c.Muted is null && c.Accent is null && c.AccentText is null;

    public static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim();
        // A longer value is cut at max, so "ab  cd" with max 4 becomes "ab  " and then "ab" after
        // TrimEnd.
        if (v.Length <= max) return v;
        var cut = max;
        // Stepping back one char keeps a surrogate pair from being split in half at the cut.
        if (char.IsHighSurrogate(v[cut - 1])) cut--;
        var sliced = v[..cut].TrimEnd();
        // The cut can leave only whitespace; then the field counts as absent.
        return sliced.Length == 0 ? null : sliced;
    }

    /// <summary>
    /// Skips the leading '#' and parses the next six hex digits. It throws on any other shape, so
    /// callers pass Color-validated strings.
    /// </summary>
    private static int Rgb(string hex) => int.Parse(hex.AsSpan(1, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // ---- dahili yardımcılar ------------------------------------------------

    private static double Distance(string? hex, int target)
    {
        // Returns the plain Euclidean distance between the two RGB points, at most about 441.7; a
        // missing colour counts as 0.
        if (hex is null) return 0;
        var v = Rgb(hex);
        var r = ((v >> 16) & 0xFF) - ((target >> 16) & 0xFF);
        var g = ((v >> 8) & 0xFF) - ((target >> 8) & 0xFF);
        var b = (v & 0xFF) - (target & 0xFF);
        return Math.Sqrt(r * r + g * g + b * b);
    }

    /// <summary>CamelCase dizgeyi küçük harfli tireli hale getirir.</summary>
    private static string Kebab(string s)
    {
        var sb = new StringBuilder(s.Length + 4);
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            // A hyphen goes in only at a lower-to-upper boundary, and spaces and underscores
            // become hyphens, so "barlowCondensed" gives "barlow-condensed".
            if (char.IsUpper(ch) && i > 0 && char.IsLower(s[i - 1])) sb.Append('-');
            sb.Append(ch == ' ' || ch == '_' ? '-' : char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A missing property or one that isn't an object yields null, which Str then treats as absent.
    /// </summary>
    private static JsonElement? Obj(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// Only string values are read; numbers, booleans and nulls give null.
    /// </summary>
    private static string? Str(JsonElement? obj, string name)
        => obj is { } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
