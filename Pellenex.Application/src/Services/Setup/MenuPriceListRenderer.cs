/*
 * Turns the published menu JSON into a self-contained A4 HTML price list. Render builds a category
 * order from the "categories" array and groups "products" by categoryId. Ids with products that
 * are not in that list are appended as "Diğer", sorted ordinally. It then writes the header, one
 * section per non-empty category, and modifier-group lines from RenderGroups. Every string taken
 * from the JSON or the header passes through E before insertion. Missing or wrongly typed fields
 * fall back to empty text, "Diğer" or 0 through Str and Dec.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Setup;

/// <summary>Baslik bilgileri (isletme + sube). Basim ayarindaki isletme adindan beslenir.</summary>
public sealed record PriceListHeader(string? BusinessName, string? BranchName);

/// <summary>
/// Yayimlanmis menu sozlesmesini (contentJson) basilabilir, bagimsiz bir HTML fiyat
/// listesine cevirir. HTML kendi basina durur, icinde popup/script yoktur.
/// </summary>
public static class MenuPriceListRenderer
{
    public static string Render(PriceListHeader header, int version, DateTime publishedAtUtc, string contentJson)
    {
        // Malformed JSON makes Parse throw, and nothing here catches it. The grouped JsonElements
        // are used only before the document is disposed at method end.
        using var document = JsonDocument.Parse(contentJson);
        var root = document.RootElement;

        // Kategori sirasi contentJson.categories'ten; urunler kategori icinde ada, sonra id'ye gore siralanir.
        var categoryOrder = new List<(string Id, string Name)>();
        if (root.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
        {
            // A category without a string id gets the empty id, the same key used for products
            // lacking categoryId, so those products land in it.
            foreach (var category in categories.EnumerateArray())
                categoryOrder.Add((Str(category, "id") ?? string.Empty, Str(category, "name") ?? "Diğer"));
        }

        // Ordinal keys, so "A" and "a" are different categories.
        var byCategory = new Dictionary<string, List<JsonElement>>(StringComparer.Ordinal);
        if (root.TryGetProperty("products", out var products) && products.ValueKind == JsonValueKind.Array)
        {
            foreach (var product in products.EnumerateArray())
            {
                var categoryId = Str(product, "categoryId") ?? string.Empty;
                if (!byCategory.TryGetValue(categoryId, out var list))
                    byCategory[categoryId] = list = [];
                list.Add(product);
            }
        }

        // Kategorisi cozulemeyen/unlisted kategorideki urunler (defansif).
        foreach (var orphanId in byCategory.Keys
                     .Where(k => categoryOrder.All(c => c.Id != k))
                     .OrderBy(k => k, StringComparer.Ordinal)
                     .ToList())
            categoryOrder.Add((orphanId, "Diğer"));

        // Business name wins, trimmed; e.g. BusinessName "  " and BranchName "Kadıköy" give title
        // "Kadıköy", and with both blank the title is "Fiyat Listesi".
        var title = FirstNonEmpty(header.BusinessName, header.BranchName) ?? "Fiyat Listesi";

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>").Append(E(title)).Append(" · Fiyat Listesi</title>\n");
        sb.Append("<style>\n")
          .Append("@page { size: A4; margin: 15mm; }\n")
          .Append("* { box-sizing: border-box; }\n")
          .Append("body { font-family: 'Segoe UI', Arial, sans-serif; color: #111; margin: 0 auto; max-width: 180mm; padding: 12mm 0; }\n")
          .Append("header { text-align: center; border-bottom: 2px solid #111; padding-bottom: 6mm; margin-bottom: 6mm; }\n")
          .Append("h1 { font-size: 22pt; margin: 0; }\n")
          .Append(".branch { font-size: 13pt; margin-top: 2mm; }\n")
          .Append(".meta { font-size: 10pt; color: #444; margin-top: 2mm; }\n")
          .Append(".vat { font-size: 10pt; font-weight: 600; margin-top: 1mm; }\n")
          .Append("section { break-inside: avoid; page-break-inside: avoid; margin-bottom: 6mm; }\n")
          .Append("h2 { font-size: 14pt; border-bottom: 1px solid #999; padding-bottom: 1mm; margin: 0 0 2mm; }\n")
          .Append("table { width: 100%; border-collapse: collapse; }\n")
          .Append("td { padding: 1.2mm 0; vertical-align: top; font-size: 11pt; }\n")
          .Append("td.price { text-align: right; white-space: nowrap; font-weight: 600; }\n")
          .Append("tr.options td { padding-top: 0; font-size: 9.5pt; color: #444; }\n")
          .Append("footer { border-top: 1px solid #999; margin-top: 8mm; padding-top: 3mm; text-align: center; font-size: 10pt; }\n")
          .Append("@media print { body { padding: 0; max-width: none; } a { color: inherit; text-decoration: none; } }\n")
          .Append("</style>\n</head>\n<body>\n");

        sb.Append("<header>\n<h1>").Append(E(title)).Append("</h1>\n");
        // The branch line appears only when both names are present; otherwise the branch is
        // already the title or absent, so it is not repeated.
        if (!string.IsNullOrWhiteSpace(header.BusinessName) && !string.IsNullOrWhiteSpace(header.BranchName))
            sb.Append("<div class=\"branch\">").Append(E(header.BranchName!.Trim())).Append("</div>\n");
        sb.Append("<div class=\"meta\">Menü sürümü ").Append(version.ToString(CultureInfo.InvariantCulture))
          .Append(" · yayın tarihi ").Append(E(FormatTurkeyTime(publishedAtUtc))).Append("</div>\n");
        sb.Append("<div class=\"vat\">Tüm fiyatlar KDV dahildir.</div>\n</header>\n");

        foreach (var (categoryId, categoryName) in categoryOrder)
        {
            // Categories with no products produce no section, so no empty headings are printed.
            if (!byCategory.TryGetValue(categoryId, out var inCategory) || inCategory.Count == 0) continue;

            sb.Append("<section>\n<h2>").Append(E(categoryName)).Append("</h2>\n<table>\n");
            // Name comparison ignores case under the invariant culture; equal names are ordered by
            // id ordinally so the output stays stable.
            foreach (var product in inCategory
                         .OrderBy(x => Str(x, "name") ?? string.Empty, StringComparer.InvariantCultureIgnoreCase)
                         .ThenBy(x => Str(x, "id") ?? string.Empty, StringComparer.Ordinal))
            {
                // A missing or non-numeric price prints as "0,00 TL".
                var price = Dec(product, "price");
                sb.Append("<tr class=\"product\"><td class=\"name\">").Append(E(Str(product, "name") ?? string.Empty))
                  .Append("</td><td class=\"price\">").Append(E(FormatMoney(price))).Append("</td></tr>\n");

                // RenderGroups escapes its own text, so its markup is appended without another
                // pass through E.
                var optionsLine = RenderGroups(product);
                if (optionsLine.Length > 0)
                    sb.Append("<tr class=\"options\"><td colspan=\"2\">").Append(optionsLine).Append("</td></tr>\n");
            }
            sb.Append("</table>\n</section>\n");
        }

        sb.Append("<footer>").Append(E(FooterText)).Append("</footer>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Public so callers can reuse the same wording; it is still escaped when written at the page
    /// footer.
    /// </summary>
    public const string FooterText = "Fiyatlara KDV dahildir. Servis ücreti alınmaz. Bahşiş isteğe bağlıdır.";

    /// <summary>
    /// Groups without an "options" array or with no options are skipped. A group is labelled
    /// "(isteğe bağlı)" when minSelect is missing, non-numeric or 0. Options are joined with " · "
    /// and groups with "&lt;br&gt;". Example: group "Sos" with minSelect 0 and options Ketçap
    /// (delta 0) and Peynir (delta 5) gives "Sos (isteğe bağlı): Ketçap · Peynir +5,00 TL".
    /// </summary>
    private static string RenderGroups(JsonElement product)
    {
        if (!product.TryGetProperty("modifierGroups", out var groups) || groups.ValueKind != JsonValueKind.Array)
            return string.Empty;

        var groupParts = new List<string>();
        foreach (var group in groups.EnumerateArray())
        {
            if (!group.TryGetProperty("options", out var options) || options.ValueKind != JsonValueKind.Array)
                continue;

            var optionParts = new List<string>();
            foreach (var option in options.EnumerateArray())
            {
                var delta = FormatDelta(Dec(option, "priceDelta"));
                var optionName = E(Str(option, "name") ?? string.Empty);
                optionParts.Add(delta.Length == 0 ? optionName : optionName + " " + E(delta));
            }
            if (optionParts.Count == 0) continue;

            // GetInt32 throws if minSelect is a number not representable as an int, such as 1.5.
            var minSelect = group.TryGetProperty("minSelect", out var minEl) && minEl.ValueKind == JsonValueKind.Number
                ? minEl.GetInt32() : 0;
            var optionalSuffix = minSelect == 0 ? " (isteğe bağlı)" : string.Empty;
            groupParts.Add($"<span class=\"group\">{E(Str(group, "name") ?? string.Empty)}{optionalSuffix}:</span> {string.Join(" · ", optionParts)}");
        }
        return string.Join("<br>", groupParts);
    }

    /// <summary>
    /// A fixed Turkish-style format independent of the machine culture, so 1234.5 renders as
    /// "1.234,50".
    /// </summary>
    private static readonly NumberFormatInfo TrMoney = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberGroupSizes = [3],
        NegativeSign = "-"
    };

    /// <summary>
    /// N2 rounds to two decimals and groups thousands, so 1234.567 becomes "1.234,57 TL".
    /// </summary>
    public static string FormatMoney(decimal amount) => amount.ToString("N2", TrMoney) + " TL";

    /// <summary>
    /// The sign is written explicitly from the absolute value: -2.5 gives "-2,50 TL". Zero yields
    /// an empty string, and the option is then shown without a price.
    /// </summary>
    public static string FormatDelta(decimal delta) => delta > 0
        ? "+" + FormatMoney(delta)
        : delta < 0 ? "-" + FormatMoney(-delta) : string.Empty;

    /// <summary>
    /// A fixed +3 hour offset with no daylight-saving rule; SpecifyKind only relabels the value.
    /// 21:30 UTC prints as 00:30 on the next day.
    /// </summary>
    private static string FormatTurkeyTime(DateTime utc)
    {
        var asLocal = DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddHours(3);
        return asLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Escapes the five HTML-significant characters, which makes the result usable in both element
    /// text and quoted attributes. The value must not be null.
    /// </summary>
    private static string E(string value)
    {
        var sb = new StringBuilder(value.Length + 16);
        foreach (var ch in value)
            sb.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => ch.ToString()
            });
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).FirstOrDefault();

    /// <summary>
    /// Non-string values count as absent, so a numeric id such as 5 is read as null and then
    /// treated as empty.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Absent or non-numeric values become 0. GetDecimal throws if the number cannot be represented
    /// as a decimal.
    /// </summary>
    private static decimal Dec(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : 0m;
}
