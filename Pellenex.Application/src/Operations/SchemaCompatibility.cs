using System.Globalization;
using System.Text.RegularExpressions;

namespace Pellenex.Application.Operations;

/// <summary>
/// Yazılım ile veritabanı arasındaki şema uyumluluk değerlendirmesi.
/// <para>
/// Şema seviyesi, betik adlarındaki <c>V&lt;en az 4 basamak&gt;__</c> önekinin numarasıyla belirlenir.
/// </para>
/// </summary>
public static partial class SchemaCompatibility
{
    /// <summary>
    /// Betik adının başında veya bir noktadan sonra gelen V-sayısını yakalar.
    /// </summary>
    [GeneratedRegex(@"(?:^|\.)V(?<n>\d{4,})__", RegexOptions.CultureInvariant)]
    private static partial Regex LevelPattern();

    /// <summary>
    /// Bir betik adındaki V-sayısını okur. Ad boşsa, desen eşleşmezse veya sayı
    /// dönüştürülemezse <see langword="null" /> döner.
    /// </summary>
    public static int? ParseLevel(string? scriptName)
    {
        if (string.IsNullOrWhiteSpace(scriptName))
        {
            return null;
        }

        var match = LevelPattern().Match(scriptName.Trim());
        // NumberStyles.None accepts digits only. A V-number too large for int fails TryParse and
        // yields null rather than an exception. For example, "V0012__init.sql" gives 12.
        return match.Success
               && int.TryParse(match.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Betik adlarının en yüksek V-sayısını döndürür; hiçbiri V biçiminde değilse veya liste boşsa <c>0</c>.
    /// </summary>
    public static int MaxLevel(IEnumerable<string> scriptNames)
    {
        var max = 0;
        foreach (var name in scriptNames)
        {
            var level = ParseLevel(name);
            // A zero level such as V0000__ is skipped, and max starts at 0. So an empty list, or
            // one without V names, returns 0, the "nothing applied" level Compare expects.
            if (level is > 0 && level.Value > max)
            {
                max = level.Value;
            }
        }

        return max;
    }

    /// <summary>
    /// Veritabanındaki şema seviyesini paketin şema seviyesiyle karşılaştırır. Saf ve durumsuz.
    /// Negatif seviyede <see cref="ArgumentOutOfRangeException"/> fırlatır.
    /// </summary>
    /// <param name="databaseLevel">
    /// Veritabanına uygulanmış en yüksek V-sayısı; hiç uygulanmamışsa <c>0</c>.
    /// </param>
    /// <param name="packageLevel">
    /// Paketteki en yüksek V-sayısı; hiçbir betik V biçiminde değilse <c>0</c>.
    /// </param>
    public static SchemaCompatResult Compare(int databaseLevel, int packageLevel)
    {
        if (databaseLevel < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(databaseLevel));
        }

        if (packageLevel < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(packageLevel));
        }

        // A database at 15 with a package at 12 gives Downgrade, which IsAllowed rejects. 0 and 0
        // gives Same.
        var direction = databaseLevel == packageLevel
            ? SchemaDirection.Same
            : databaseLevel < packageLevel ? SchemaDirection.Upgrade : SchemaDirection.Downgrade;
        return new SchemaCompatResult(databaseLevel, packageLevel, direction);
    }

    /// <summary>
    /// Görünüm etiketi: sıfır veya altı ise <c>"boş"</c>, aksi hâlde dört basamaklı
    /// sıfır dolgulu <c>V&lt;N&gt;</c>.
    /// </summary>
    public static string Label(int level) => level <= 0 ? "boş" : $"V{level:D4}";
}
