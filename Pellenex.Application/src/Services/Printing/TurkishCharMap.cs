namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Fiş yazıcısının CP857 kod sayfası için Türkçe karakter eşlemesi.
/// ö Ö ü Ü ç Ç doğrudan CP857 baytlarına çevrilir; ğ Ğ ş Ş ı İ
/// görsel olarak en yakın ASCII'ye düşürülür (ğ→g, Ğ→G, ş→s, Ş→S, ı→i, İ→I).
/// </summary>
public static class TurkishCharMap
{
    private static readonly Dictionary<char, byte> Direct = new()
    {
        ['ö'] = 0x94,
        ['ü'] = 0x81,
        ['ç'] = 0x87,
        ['Ö'] = 0x99,
        ['Ü'] = 0x9A,
        ['Ç'] = 0x80,
    };

    // Doğrudan eşlenmeyen Türkçe harfler → görsel ASCII.
    private static readonly Dictionary<char, char> Fallback = new()
    {
        ['ğ'] = 'g',
        ['Ğ'] = 'G',
        ['ş'] = 's',
        ['Ş'] = 'S',
        ['ı'] = 'i',
        ['İ'] = 'I',
    };

    /// <summary>Metni CP857 bayt dizisine çevirir. Bilinmeyen karakterler '?' olur.</summary>
    public static byte[] Encode(string text)
    {
        // Output has one byte per UTF-16 char, so its length always equals text.Length. A
        // character outside the BMP becomes two '?' bytes.
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (Direct.TryGetValue(c, out var code))
            {
                bytes[i] = code;
                continue;
            }

            if (Fallback.TryGetValue(c, out var ascii))
            {
                bytes[i] = (byte)ascii;
                continue;
            }

            // Plain ASCII passes through unchanged and anything else unmapped becomes '?'. For
            // example, "Şeker ılık" gives the bytes of "Seker ilik".
            bytes[i] = c < 128 ? (byte)c : (byte)'?';
        }

        return bytes;
    }

    /// <summary>
    /// Bayt dizisi istemeyen akışlar için metni yazıcının basabildiği karakterlerle sınırlar; ö ü ç korunur.
    /// Böylece desteklenmeyen ğ/ş/ı harfleri '?' olarak kalmaz.
    /// </summary>
    public static string ToPrinterText(string text)
    {
        var chars = new char[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (Direct.ContainsKey(c))
            {
                // ö ü ç and their capitals stay as Unicode chars here, so turning them into
                // printer bytes is left to whatever writes the string.
                chars[i] = c;
                continue;
            }

            if (Fallback.TryGetValue(c, out var ascii))
            {
                chars[i] = ascii;
                continue;
            }

            // This is the same rule as Encode, so both methods agree on which characters become
            // '?'.
            chars[i] = c < 128 ? c : '?';
        }

        return new string(chars);
    }
}
