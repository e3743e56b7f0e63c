using System.Globalization;
using System.Text;

namespace Pellenex.Api.Bootstrap;

/// <summary>
/// Küçük, bağımlılıksız CSV üreticisi (müşteri/kampanya/rapor dışa-aktarımı).
/// Excel uyumlu noktalı virgül ayırıcı + UTF-8 BOM; hücrelerde ';', '"' veya satır
/// sonu varsa alıntılanır. Değerler değişmez kültürle (ondalık nokta) biçimlenir.
/// </summary>
internal static class CsvBuilder
{
    /// <summary>Başlık satırı + veri satırlarından CSV dosyasını üretir.</summary>
    public static IResult File(string fileName, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        var buffer = new StringBuilder();
        AppendRow(buffer, headers);
        foreach (var row in rows)
            AppendRow(buffer, row);

        // The UTF-8 BOM goes first so Excel reads the file as UTF-8; the whole file is built in
        // memory.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(buffer.ToString())).ToArray();
        return Results.File(bytes, "text/csv; charset=utf-8", fileName);
    }

    private static void AppendRow(StringBuilder builder, IEnumerable<object?> values)
    {
        builder.AppendJoin(';', values.Select(Format));
        // Every row ends in CRLF, including the last one.
        builder.Append("\r\n");
    }

    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        DateTime d => Escape(d.ToString("O", CultureInfo.InvariantCulture)),
        DateOnly d => Escape(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        IFormattable f => Escape(f.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty),
        _ => Escape(value.ToString() ?? string.Empty),
    };

    /// <summary>
    /// Only ';', '"', CR and LF trigger quoting, so commas stay bare; inner quotes are doubled: a"b
    /// becomes "a""b".
    /// </summary>
    private static string Escape(string value) =>
        value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
