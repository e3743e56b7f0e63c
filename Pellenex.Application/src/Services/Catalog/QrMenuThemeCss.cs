namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Theme→CSS for the guest QR-menu page (fonts.go returns bare VALUES — no font-family wrapper;
/// server.go:2741 wraps each at apply time). These come AFTER the palette in the page's style so
/// F6 (no-JS dark palette / prefers-color-scheme) keeps winning on equal specificity — F4/F6 "look".
/// </summary>
public static class QrMenuThemeCss
{
    // fonts.go qurMenuFontFamily: system/sans fallbacks per logical font.
    public static string FontStack(string font) => font switch
    {
        "barlow-condensed" => "'Barlow Condensed','Roboto Condensed','Arial Narrow',system-ui,sans-serif",
        "bebas-neue" => "'Bebas Neue','Roboto Condensed','Arial Narrow',Impact,system-ui,sans-serif",
        "anton" => "Anton,Impact,'Arial Narrow',system-ui,sans-serif",
        "dm-serif-display" or "libre-baskerville" or "crimson-text" => "Georgia,'Noto Serif','Times New Roman',serif",
        "space-mono" or "dm-mono" => "ui-monospace,'SF Mono',Consolas,'Courier New',monospace",
        _ => "system-ui,-apple-system,'Segoe UI',Roboto,Arial,sans-serif", // inter + unknown fallback
    };

    /// <summary>
    /// Must list the same narrow families as FontStack, because these get font-stretch and
    /// letter-spacing tweaks.
    /// </summary>
    static bool Condensed(string font) =>
        font is "barlow-condensed" or "bebas-neue" or "anton";

    /// <summary>
    /// Mirrors server.go:2786-2834. --accent doubles as link and &lt;mark&gt; colors, so when the
    /// operator's accent barely reads on the background (&lt;3:1) we FALL BACK TO THE FOREGROUND
    /// for the accent roles and let the accent live on purely as chrome (the │ rule, the
    /// primary-button fill).
    /// </summary>
    public static string Root(GuestMenuTheme t)
    {
        var dark = t.IsDark;
        // Line and leader tones are derived from text and background, so they follow any operator
        // colour override.
        var line = QrMenuPalette.Blend(t.Text, t.Background, 0.17);
        var leader = QrMenuPalette.Blend(t.Text, t.Background, 0.32);

        const string badLightBadge = "#6B1D1D", badLightBg = "#FDE8E8", okLightBadge = "#1B5E20", okLightBg = "#E8F5E9";
        const string badDarkBadge = "#FFD6D6", badDarkBg = "#5A1C1C", okDarkBadge = "#C8E6C9", okDarkBg = "#1B3A1E";
        const string errLightBadge = "#8B1A1A";
        // On dark themes the error badge reuses the dark "bad" colour. The error background always
        // equals the "bad" background.
        string badBadge = dark ? badDarkBadge : badLightBadge, badBg = dark ? badDarkBg : badLightBg;
        string okBadge = dark ? okDarkBadge : okLightBadge, okBg = dark ? okDarkBg : okLightBg;
        string errBadge = dark ? badDarkBadge : errLightBadge;

        // Below 3:1 against the background, link and mark colour fall back to the text colour.
        // --accent-bg keeps the raw accent for fills and rules. For example, a contrast of 2.5
        // gives --accent equal to the text colour.
        var accent = QrMenuPalette.Contrast(t.Accent, t.Background) >= 3.0 ? t.Accent : t.Text;

        // Values are concatenated verbatim. Resolve only passes builder-accepted or preset
        // colours.
        return ":root{color-scheme:" + (dark ? "dark" : "light") +
            ";--bg:" + t.Background + ";--fg:" + t.Text + ";--muted:" + t.Muted +
            ";--line:" + line + ";--leader:" + leader +
            ";--accent:" + accent + ";--accent-bg:" + t.Accent +
            ";--surface:" + t.Surface + ";--on-accent:" + t.AccentText +
            ";--badge:" + badBadge + ";--badge-bg:" + badBg +
            ";--ok:" + okBadge + ";--ok-bg:" + okBg +
            ";--err:" + errBadge + ";--err-bg:" + badBg +
            ";--radius:8px}";
    }

    /// <summary>server.go:2727-2793 (logo/header-footnote markup lives in the page view: C2).</summary>
    public static string Overrides(GuestMenuTheme t)
    {
        var s = new System.Text.StringBuilder(1536);
        s.Append("body{font-family:").Append(FontStack(t.BodyFont)).Append('}');
        s.Append("h1,h2,.branch{font-family:").Append(FontStack(t.HeadingFont)).Append('}');
        if (Condensed(t.HeadingFont))
        {
            s.Append("h1,h2{font-stretch:condensed;letter-spacing:.02em}");
            if (t.HeadingFont is "bebas-neue" or "anton")
                s.Append("h1,h2{text-transform:uppercase}");
        }
        s.Append(".price,.estimate{font-family:").Append(FontStack(t.PriceFont)).Append('}');

        // Uses the raw accent, not --accent, so a low-contrast accent still shows as chrome.
        s.Append("header{border-bottom:2px solid var(--accent-bg)}");
        if (t.Gradient)
        {
            // 22% accent mixed toward the background, used as the gradient's top stop.
            var strong = QrMenuPalette.Blend(t.Accent, t.Background, 0.22); // CSS color-mix(accent 22%, bg)
            // The header spans the full width, and the padding re-centres its content to a 40rem
            // column. For example, at 800px width and 16px rem: (800 − 640) / 2 + 16 = 96px, never
            // less than 16px.
            s.Append("header{background:linear-gradient(180deg,")
                .Append(strong).Append(",var(--bg));max-width:none;padding-left:max(16px,calc((100% - 40rem) / 2 + 16px));padding-right:max(16px,calc((100% - 40rem) / 2 + 16px))}");
        }

        s.Append("h2{border-bottom:2px solid var(--accent-bg);padding-bottom:6px}");
        s.Append(".notice,fieldset,button,select,input[type=text]{border-radius:var(--radius)}");
        s.Append("nav a{border-radius:999px;color:var(--muted)}nav a:hover{color:var(--fg);border-color:var(--muted)}.na{border-radius:4px}");
        s.Append(".row h3{flex:1;display:flex;align-items:baseline;gap:8px}");
        // A dotted leader fills the gap between the dish name and the price. translateY lifts it
        // toward the text baseline.
        s.Append(".row h3::after{content:\"\";flex:1;min-width:12px;border-bottom:2px dotted var(--leader);transform:translateY(-.3em)}");
        // --on-accent is the text colour paired with the raw accent fill, not with the
        // contrast-checked --accent.
        s.Append("button.primary,button#send{background:var(--accent-bg);border-color:var(--accent-bg);color:var(--on-accent)}");
        // F1-r1: both CSS properties AND presentation attributes so width/max-height reach the
        // layout pass (hidden also carries CSS visibility:hidden — see QrMenuPage/C2).
        s.Append("header img.logo{display:block;max-height:72px;max-width:100%;width:auto;height:auto;margin:0 0 8px}header img.logo[hidden]{display:none}");
        s.Append(".welcome{margin:.5rem 0 0}.hours{margin:.25rem 0 0;color:var(--muted);font-size:.95rem}.footnote{margin:.25rem 0}");
        return s.ToString();
    }
}
