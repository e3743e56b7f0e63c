/*
 * Writes PLU rows as text in one of two layouts. The CSV layout has a header row, separates fields
 * with semicolons and quotes values that need it. The TXT layout has no header, separates fields
 * with commas, gives the price as a whole number of hundredths, and cleans and length-caps its
 * text fields. `Build` chooses by format: only `Txt` gives the TXT layout, and every other value
 * falls through to CSV.
 */
using System.Globalization;
using System.Text;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Terazi PLU tablosunu CSV ya da virgülle ayrılmış sade metin olarak üretir.
/// </summary>
public static class ScalePluExport
{
    /// <summary>
    /// Length cap for the name column in the TXT layout, and the default cap in `SanitizeName`.
    /// </summary>
    public const int MaxNameLength = 28;

    /// <summary>
    /// Verilmiş biçime göre bir aktarım dosyası üretir.
    /// </summary>
    public static string Build(IReadOnlyList<ScalePluRow> rows, ScalePluFormat format)
        => format == ScalePluFormat.Txt ? BuildTxt(rows) : BuildCsv(rows);

    private static string BuildCsv(IReadOnlyList<ScalePluRow> rows)
    {
        var sb = new StringBuilder();
        // The header columns must stay in the same order as the fields appended for each row
        // below; records end with CRLF.
        sb.Append("PLU;SKU;Ad;Fiyat;Birim;KDV\r\n");
        foreach (var row in rows)
            sb.Append(Escape(row.PluCode)).Append(';')
              .Append(Escape(row.Sku)).Append(';')
              .Append(Escape(row.Name)).Append(';')
              .Append(row.Price.ToString("0.00", CultureInfo.InvariantCulture)).Append(';')
              .Append(Escape(row.UnitCode)).Append(';')
              .Append(row.TaxPercent.ToString("0", CultureInfo.InvariantCulture)).Append("\r\n");
        return sb.ToString();
    }

    // Alanlar virgülle ayrılır; fiyat kuruşa çevrilmiş tam sayı olarak yazılır.
    private static string BuildTxt(IReadOnlyList<ScalePluRow> rows)
    {
        var sb = new StringBuilder();
        foreach (var r in rows)
        {
            // Price in hundredths, rounded half away from zero: 12.345 becomes 1234.5 and then
            // 1235, while 12.344 becomes 1234.
            var price = decimal.ToInt64(decimal.Round(r.Price * 100m, 0, MidpointRounding.AwayFromZero));
            sb.Append(SanitizeName(r.PluCode, 16)).Append(',')
              .Append(SanitizeName(r.Name, MaxNameLength)).Append(',')
              .Append(price.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(SanitizeName(r.UnitCode, 8))
              .Append("\r\n");
        }
        return sb.ToString();
    }

    private static string SanitizeName(string? value, int maxLength = MaxNameLength)
    {
        // Commas are the TXT separator and CR/LF would split a record, so each becomes a space;
        // null becomes empty.
        var clean = (value ?? string.Empty).Replace(',', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (clean.Length <= maxLength) return clean;
        var take = maxLength;
        // Steps back one character so the cut never leaves a lone high surrogate, e.g. with a cap
        // of 28 and index 27 a high surrogate, 27 characters are kept; `TrimEnd` drops spaces
        // exposed by the cut.
        if (char.IsHighSurrogate(clean[take - 1])) take--;
        return clean[..take].TrimEnd();
    }

    private static string Escape(string? value)
    {
        value ??= string.Empty;
        // Quotes only values containing a separator, quote or line break, doubling inner quotes:
        // a"b;c becomes "a""b;c".
        if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
