using System.Globalization;

namespace Pellenex.Application.Services.Catalog;

// Pure WCAG colour maths for the QR-menu theme. Inputs/outputs use the "#RRGGBB" shape; parsing is
// culture-invariant.
public static class QrMenuPalette
{
    /// <summary>WCAG contrast ratio of two #RRGGBB colours (1–21).</summary>
    public static double Contrast(string colorA, string colorB) => Contrast(ParseHex(colorA), ParseHex(colorB));

    /// <summary>WCAG contrast ratio of two colours (1–21).</summary>
    public static double Contrast((int R, int G, int B) a, (int R, int G, int B) b)
    {
        // Argument order does not matter, because the lighter luminance always becomes the
        // numerator.
        var la = Luminance(a);
        var lb = Luminance(b);
        var hi = Math.Max(la, lb);
        var lo = Math.Min(la, lb);
        // The 0.05 terms keep the ratio finite for black. White on black gives 1.05 / 0.05 = 21,
        // and identical colours give 1.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>sRGB relative luminance (WCAG 2.x).</summary>
    public static double Luminance((int R, int G, int B) c)
    {
        double Lin(int v)
        {
            var s = v / 255d;
            // 0.03928 is the WCAG 2.x cutoff for the linear segment. Channel 0 maps to 0 and
            // channel 255 maps to 1.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    /// <summary>Linear mix of two colours: t=0 -> a, t=1 -> b.</summary>
    public static (int R, int G, int B) Mix((int R, int G, int B) a, (int R, int G, int B) b, double t) =>
        (Ch(a.R, b.R, t), Ch(a.G, b.G, t), Ch(a.B, b.B, t));

    /// <summary>
    /// Rounds halves away from zero: mixing 0 and 255 at t = 0.5 gives 127.5, which becomes 128.
    /// Nothing clamps, so channels stay within 0–255 only for t within 0–1.
    /// </summary>
    private static int Ch(int a, int b, double t) =>
        (int)Math.Round(a + (b - a) * t, MidpointRounding.AwayFromZero);

    /// <summary>Parse "#RRGGBB" -> (r, g, b); culture-invariant.</summary>
    public static (int R, int G, int B) ParseHex(string hex) =>
        (int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
         int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
         int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    /// <summary>(r, g, b) -> "#rrggbb" (lowercase hex).</summary>
    public static string ToHex((int R, int G, int B) c) =>
        string.Create(CultureInfo.InvariantCulture, $"#{c.R:x2}{c.G:x2}{c.B:x2}");

    /// <summary>
    /// Derived-tone convenience: parse both "#RRGGBB" inputs, Mix (textShare fraction of the bg→text mix), serialize.
    /// </summary>
    public static string Blend(string textHex, string bgHex, double textShare) =>
        ToHex(Mix(ParseHex(bgHex), ParseHex(textHex), textShare));
}
