using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Application.Services.WebMenu;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// The guest QR-menu's resolved theme: the four <see cref="WebMenuTheme.Preset"/> looks the guest
/// catalogue itself renders (fonts.go + presets.go), merged over the operator's
/// <see cref="Pellenex.Application.Services.WebMenu.WebMenuConfig"/> overrides. Top of the layering — the runtime web menu
/// ignores all of this and keeps its light WCAG look.
/// </summary>
public sealed record GuestMenuTheme(
    string Preset,
    string Background,
    string Surface,
    string Text,
    string Muted,
    string Accent,
    string AccentText,
    string HeadingFont,
    string BodyFont,
    string PriceFont,
    bool Gradient,
    string? WelcomeText,
    string? FooterNote,
    string? Hours,
    string? Address,
    bool HasLogo,
    int LogoVersion)
{
    /// <summary>Dark-look heuristic a la the Go qurMenuThemeIsDark: background luminance below 0.4.</summary>
    public bool IsDark => WebMenuThemeBuilder.Luminance(Background) < 0.4;

    /// <summary>
    /// One preset's nine values. Entries in PresetTable are positional, so the order is background,
    /// surface, text, muted, accent, accent text, then the heading, body and price fonts.
    /// </summary>
    sealed record Look(string Background, string Surface, string Text, string Muted,
        string Accent, string AccentText, string Heading, string Body, string Price);

    // Go: qurMenuPresets (presets.go) + DefaultQrMenuDesign.
    static readonly Dictionary<string, Look> PresetTable = new(StringComparer.Ordinal)
    {
        ["gece"] = new("#101410", "#1b2318", "#f2f5ec", "#b5bfaf", "#b7eb79", "#15210e",
            "barlow-condensed", "barlow", "dm-mono"),
        ["kagit"] = new("#f4ede0", "#ebe1cf", "#2b2119", "#66574a", "#a33a1c", "#fff7ec",
            "libre-baskerville", "inter", "dm-mono"),
        ["minimal"] = new("#ffffff", "#f3f4f2", "#15171a", "#5b6066", "#1d6b52", "#ffffff",
            "inter", "inter", "inter"),
        ["kontrast"] = new("#000000", "#161616", "#ffffff", "#d0d0d0", "#ffd60a", "#000000",
            "bebas-neue", "barlow", "space-mono"),
    };

    /// <summary>The plain preset (no merge) — the editor's initial fallback theme.</summary>
    public static GuestMenuTheme ForPreset(string? preset) =>
        Resolve(preset, null, false, null, null, null, null, 0, null);

    /// <summary>
    /// Resolves the preset + design + overrides exactly like qurMenuTheme (server.go), with logo
    /// awareness the QR page adds: WelcomeText falls back to Header.Tagline, FooterNote to
    /// Footer.LegalNote; HasLogo is the caller's truth (file written AND webMenuLogoVersion > 0,
    /// strip-all-supporters rule).
    /// </summary>
    public static GuestMenuTheme Resolve(string? preset, WebMenuTheme? theme, bool gradient,
        string? welcome, string? footer, WebMenuThemeHeader? designHeader, WebMenuThemeFooter? designFooter,
        int logoVersion, bool? hasLogo)
    {
        // A null, unknown or differently cased name (the comparer is ordinal) gets the "minimal"
        // look. Null is mapped to "" because a dictionary lookup throws on a null key.
        var look = PresetTable.TryGetValue(preset ?? "", out var p) ? p : PresetTable["minimal"];
        // Uses the same test as the look, so the reported name always matches the colours. The !
        // is only reached when the key exists, so the name is non-null there.
        var canonical = PresetTable.ContainsKey(preset ?? "") ? preset! : "minimal";
        // A null theme leaves both null, so every colour and font comes from the preset.
        var c = theme?.Colors;
        var f = theme?.Fonts;

        // Explicit welcome and footer text win over the design's tagline and legal note. An empty
        // string still wins, since ?? only skips null. A null hasLogo becomes false.
        return new GuestMenuTheme(
            canonical,
            Color(c?.Background, look.Background),
            Color(c?.Surface, look.Surface),
            Color(c?.Text, look.Text),
            Color(c?.Muted, look.Muted),
            Color(c?.Accent, look.Accent),
            Color(c?.AccentText, look.AccentText),
            Font(f?.Heading, look.Heading),
            Font(f?.Body, look.Body),
            Font(f?.Price, look.Price),
            gradient,
            welcome ?? designHeader?.Tagline,
            footer ?? designFooter?.LegalNote,
            designHeader?.Hours,
            designFooter?.Address,
            hasLogo ?? false,
            logoVersion);
    }

    // Falls back to the preset colour when the builder yields no colour.
    static string Color(string? v, string fallback) => WebMenuThemeBuilder.Color(v) ?? fallback;

    /// <summary>
    /// A font is kept only if the builder's Fonts set lists it. Anything else, including null,
    /// takes the preset font.
    /// </summary>
    static string Font(string? v, string fallback) =>
        v != null && WebMenuThemeBuilder.Fonts.Contains(v) ? v : fallback;
}
