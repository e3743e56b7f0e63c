/*
 * Builds a complete, static HTML menu page as one string; the page has no script. Render writes
 * the head with the chosen stylesheet, then the header, the optional language and filter controls,
 * the category nav, one section per category and the footer, in that order. A GuestMenuView
 * supplies the language and the filters: ItemVisible picks the items, and Source or the
 * translation lookup picks each text. E and MultiLine encode most of the text. RenderMessage
 * reuses Head to build a one-message page.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Pellenex.Application.Services.Setup;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Basit, kimlik doğrulamasız, arama motoruna kapalı, mobil uyumlu HTML menü.
/// Her değer bilinçli olarak HTML-kodlanır (bkz. <see cref="E"/>). Script ve
/// ödeme adımı YOKTUR — sayfa tamamen statiktir.
/// </summary>
public static class GuestMenuHtmlRenderer
{
    /// <summary>Dahili varsayılan renk paleti.</summary>
    private const string DefaultRoot =
        ":root{color-scheme:light dark;--bg:#fff;--fg:#111;--muted:#444;--line:#ccc;"
        + "--accent:#8a2c0d;--badge:#6b1d1d;--badge-bg:#fde8e8}"
        + "@media (prefers-color-scheme:dark){:root{--bg:#121212;--fg:#f2f2f2;"
        + "--muted:#c8c8c8;--line:#444;--accent:#ffb59a;--badge:#ffd6d6;--badge-bg:#5a1c1c}}";

    // Renkler YALNIZ değişkenle devredilir; aksi halde koyu mod varsayılana çöker.
    private const string Css =
        ":root{color-scheme:light dark;--bg:#fff;--fg:#111;--muted:#444;--line:#ccc;"
        + "--accent:#8a2c0d;--badge:#6b1d1d;--badge-bg:#fde8e8}"
        + "@media (prefers-color-scheme:dark){:root{--bg:#121212;--fg:#f2f2f2;"
        + "--muted:#c8c8c8;--line:#444;--accent:#ffb59a;--badge:#ffd6d6;--badge-bg:#5a1c1c}}"
        + "*{box-sizing:border-box}html{-webkit-text-size-adjust:100%}"
        + "body{margin:0;background:var(--bg);color:var(--fg);"
        + "font:16px/1.5 system-ui,-apple-system,'Segoe UI',Roboto,Arial,sans-serif}"
        + "main,header,footer{max-width:40rem;margin:0 auto;padding:0 16px}"
        + "header{padding-top:20px;padding-bottom:12px;border-bottom:2px solid var(--fg)}"
        + "h1{font-size:1.6rem;margin:0}.branch{margin:.25rem 0 0;font-size:1.05rem}"
        + ".meta{margin:.5rem 0 0;color:var(--muted);font-size:.95rem}"
        + ".notice{margin:.75rem 0 0;padding:12px;border:1px solid var(--line);"
        + "border-radius:8px;font-weight:600}"
        + "nav{margin:12px auto 0;max-width:40rem;padding:0 16px}"
        + "nav ul{list-style:none;margin:0;padding:0;display:flex;flex-wrap:wrap;gap:8px}"
        + "nav a{display:inline-flex;align-items:center;min-height:48px;padding:0 16px;"
        + "border:1px solid var(--line);border-radius:24px;color:var(--fg);text-decoration:none}"
        + "nav a:focus-visible,a:focus-visible{outline:3px solid var(--accent);outline-offset:2px}"
        + "section{margin-top:24px}"
        + "h2{font-size:1.3rem;margin:0 0 8px;padding-bottom:4px;border-bottom:1px solid var(--line)}"
        + "ul.items{list-style:none;margin:0;padding:0}"
        + "li.item{padding:12px 0;border-bottom:1px solid var(--line);min-height:48px}"
        + ".row{display:flex;justify-content:space-between;gap:12px;align-items:baseline}"
        + "h3{font-size:1.05rem;margin:0;font-weight:600}"
        + ".price{font-weight:700;white-space:nowrap}.desc{margin:4px 0 0;color:var(--muted)}"
        + ".opts{margin:4px 0 0;color:var(--muted);font-size:.95rem}"
        + ".na{display:inline-block;margin-top:4px;padding:2px 8px;border-radius:4px;"
        + "background:var(--badge-bg);color:var(--badge);font-weight:700;font-size:.9rem}"
        + "li.unavailable h3,li.unavailable .price{text-decoration:line-through}"
        + "footer{margin-top:24px;padding-top:12px;padding-bottom:32px;"
        + "border-top:1px solid var(--line);color:var(--muted);font-size:.95rem}"
        + "footer p{margin:.25rem 0}";

    /// <summary><see cref="Css"/>'in :root'suz gövde kuralları; markalı temada kullanılır.</summary>
    private const string BodyCss =
        "*{box-sizing:border-box}html{-webkit-text-size-adjust:100%}"
        + "body{margin:0;background:var(--bg);color:var(--fg);"
        + "font:16px/1.5 system-ui,-apple-system,'Segoe UI',Roboto,Arial,sans-serif}"
        + "main,header,footer{max-width:40rem;margin:0 auto;padding:0 16px}"
        + "header{padding-top:20px;padding-bottom:12px;border-bottom:2px solid var(--fg)}"
        + "h1{font-size:1.6rem;margin:0}.branch{margin:.25rem 0 0;font-size:1.05rem}"
        + ".meta{margin:.5rem 0 0;color:var(--muted);font-size:.95rem}"
        + ".notice{margin:.75rem 0 0;padding:12px;border:1px solid var(--line);"
        + "border-radius:8px;font-weight:600}"
        + "nav{margin:12px auto 0;max-width:40rem;padding:0 16px}"
        + "nav ul{list-style:none;margin:0;padding:0;display:flex;flex-wrap:wrap;gap:8px}"
        + "nav a{display:inline-flex;align-items:center;min-height:48px;padding:0 16px;"
        + "border:1px solid var(--line);border-radius:24px;color:var(--fg);text-decoration:none}"
        + "nav a:focus-visible,a:focus-visible{outline:3px solid var(--accent);outline-offset:2px}"
        + "section{margin-top:24px}"
        + "h2{font-size:1.3rem;margin:0 0 8px;padding-bottom:4px;border-bottom:1px solid var(--line)}"
        + "ul.items{list-style:none;margin:0;padding:0}"
        + "li.item{padding:12px 0;border-bottom:1px solid var(--line);min-height:48px}"
        + ".row{display:flex;justify-content:space-between;gap:12px;align-items:baseline}"
        + "h3{font-size:1.05rem;margin:0;font-weight:600}"
        + ".price{font-weight:700;white-space:nowrap}.desc{margin:4px 0 0;color:var(--muted)}"
        + ".opts{margin:4px 0 0;color:var(--muted);font-size:.95rem}"
        + ".na{display:inline-block;margin-top:4px;padding:2px 8px;border-radius:4px;"
        + "background:var(--badge-bg);color:var(--badge);font-weight:700;font-size:.9rem}"
        + "li.unavailable h3,li.unavailable .price{text-decoration:line-through}"
        + "footer{margin-top:24px;padding-top:12px;padding-bottom:32px;"
        + "border-top:1px solid var(--line);color:var(--muted);font-size:.95rem}"
        + "footer p{margin:.25rem 0}";

    // Üstüne eklenir: dil çubuğu, filtre, besin/alerjen satırı. Birebir korunur.
    private const string ExtraCss =
        ".ctl{max-width:40rem;margin:12px auto 0;padding:0 16px}"
        + ".ctl a{display:inline-flex;align-items:center;min-height:44px;padding:0 14px;"
        + "margin:0 6px 6px 0;border:1px solid var(--line);border-radius:22px;"
        + "color:var(--fg);text-decoration:none}"
        + ".ctl a[aria-current=true]{background:var(--fg);color:var(--bg);font-weight:700}"
        + ".ctl details{margin:6px 0;border:1px solid var(--line);border-radius:8px;padding:8px 12px}"
        + ".ctl summary{cursor:pointer;min-height:36px;font-weight:600}"
        + ".ctl label{display:inline-flex;align-items:center;gap:6px;min-height:44px;margin-right:12px}"
        + ".ctl button{min-height:44px;padding:0 18px;border:1px solid var(--fg);border-radius:22px;"
        + "background:var(--fg);color:var(--bg);font:inherit;font-weight:700}"
        + ".ctl fieldset{border:0;margin:0 0 8px;padding:0}.ctl legend{font-weight:600;margin-bottom:4px}"
        + ".food{margin:4px 0 0;font-size:.95rem}.tag{display:inline-block;margin:0 6px 4px 0;"
        + "padding:2px 8px;border:1px solid var(--line);border-radius:12px;font-weight:600}"
        + ".al{margin-right:6px;white-space:nowrap}";
    /// <summary>Tam, menü-özel, statik HTML belgesi.</summary>
    public static string Render(
        GuestMenu menu,
        GuestMenuTheme? theme = null,
        string? logoSrc = null,
        string? banner = null,
        GuestMenuView? view = null)
    {
        // With no view the default view is used. Its Lang selects every UI string, and "tr" counts
        // as the source language, whose texts are never looked up in translations.
        var v = view ?? GuestMenuView.Default;
        var lang = v.Lang;
        var isTr = lang == "tr";
        // The title falls back from business name to branch name to "Menü". When only the branch
        // name exists it becomes the h1, and the branch line below is skipped.
        var title = menu.BusinessName ?? menu.BranchName ?? "Menü";
        // 8192 is only the starting capacity; the builder grows past it when needed.
        var sb = new StringBuilder(8192);
        // Marka kapalıyken kural birebir aynı; değişkenlerden SONRA gelir, döngü gerekmez.
        var css = theme is null
            ? Css
            : QrMenuThemeCss.Root(theme) + BodyCss + QrMenuThemeCss.Overrides(theme);
        // Without a theme the page uses the fixed Css; with one it uses the theme's root
        // variables, then BodyCss, then the theme's overrides. ExtraCss is added when the menu has
        // extra languages or any item with food data. Head writes everything up to the opening
        // body tag, so every later append lands inside body.
        Head(sb, title + " · " + GuestMenuStrings.Ui_(lang, "menu"),
            css + (HasExtras(menu) ? ExtraCss : string.Empty), lang);
        sb.Append("<header>\n");
        // The logo needs all three: a theme, a theme that reports a logo, and a non-empty source.
        // If any is missing, no img is written.
        if (theme is not null && theme.HasLogo && !string.IsNullOrEmpty(logoSrc))
        {
            sb.Append("<img class=\"logo\" src=\"").Append(E(logoSrc))
              .Append("\" alt=\"").Append(E(title + " logosu")).Append("\">\n");
        }
        sb.Append("<h1>").Append(E(title)).Append("</h1>\n");
        // The branch line appears only when both names exist, because otherwise the single name is
        // already the h1.
        if (menu.BusinessName is not null && menu.BranchName is not null)
            sb.Append("<p class=\"branch\">").Append(E(menu.BranchName)).Append("</p>\n");
        var welcome = theme?.WelcomeText;
        // The pattern skips both null and empty text. MultiLine turns each newline into a br.
        if (welcome is { Length: > 0 })
            sb.Append("<p class=\"welcome\">").Append(MultiLine(welcome)).Append("</p>\n");
        var hours = theme?.Hours;
        if (hours is { Length: > 0 })
            sb.Append("<p class=\"hours\">").Append(E(hours)).Append("</p>\n");
        // Turkish pages show the menu's own printed-list notice and other languages a fixed UI
        // string. The same disclaimer closes the header and is repeated in the footer.
        var disclaimer = isTr ? menu.PrintedListNotice : GuestMenuStrings.Ui_(lang, "printed");
        // The version is written with the invariant culture, so the digits are the same whatever
        // the server culture is.
        sb.Append("<p class=\"meta\">").Append(E(GuestMenuStrings.Ui_(lang, "version"))).Append(' ')
          .Append(menu.MenuVersion.ToString(CultureInfo.InvariantCulture)).Append(" · ")
          .Append(E(GuestMenuStrings.Ui_(lang, "updated"))).Append(' ')
          .Append(E(FormatTurkeyTime(menu.PublishedAtUtc))).Append("</p>\n");
        // Oturum/sipariş bilgisi en üstte; menü içeriğine dokunmaz.
        if (banner is not null)
            sb.Append("<p class=\"notice\">").Append(E(banner)).Append("</p>\n");
        // The session or order banner, when given, comes before this disclaimer. Writing the
        // disclaimer also closes the header.
        sb.Append("<p class=\"notice\">").Append(E(disclaimer)).Append("</p>\n</header>\n");

        // True when any item in any category has allergens, traces or tags. It is computed once
        // and reused for the controls, the food markup check and the footer note.
        var hasFood = menu.Categories.Any(static c => c.Items.Any(HasFood));
        // Bağlantı tabanı yalnız QR çözülünce vardır; aksi halde kontrol çıkmaz.
        if (v.LinkBase is not null && ((menu.Languages is { Count: > 0 }) || hasFood))
            RenderControls(sb, menu, v, ui: key => GuestMenuStrings.Ui_(lang, key), hasFood);

        // Kategori indeksi nav bağlantısında ve bölüm kimliğinde aynı kalır.
        var cats = menu.Categories
            .Select((c, idx) => (c, idx, items: c.Items.Where(i => ItemVisible(i, v)).ToList()))
            .Where(x => x.items.Count > 0 || !v.HasFilter)
            .ToList();
        // The nav appears only when at least two categories remain after filtering, since one
        // section needs no jump links.
        if (cats.Count > 1)
        {
            sb.Append("<nav aria-label=\"").Append(E(GuestMenuStrings.Ui_(lang, "categories")))
              .Append("\"><ul>\n");
            // The anchor uses the original category index, so the third category links to "#k2"
            // even when filtering dropped an earlier one. That keeps it equal to the section id
            // written below.
            foreach (var x in cats)
                sb.Append("<li><a href=\"#k").Append(x.idx.ToString(CultureInfo.InvariantCulture))
                  .Append("\">").Append(E(Source(x.c.Name, x.c.Translations, lang))).Append("</a></li>\n");
            sb.Append("</ul></nav>\n");
        }

        sb.Append("<main>\n");
        // Each entry holds the category, its original index and its item list, already filtered by
        // ItemVisible.
        foreach (var (category, idx, items) in cats)
        {
            // For index 2 the section id is "k2" and the heading id is "k2h", and aria-labelledby
            // points the section at its heading.
            var id = "k" + idx.ToString(CultureInfo.InvariantCulture);
            sb.Append("<section aria-labelledby=\"").Append(id).Append("h\" id=\"").Append(id).Append("\">\n<h2 id=\"")
              .Append(id).Append("h\">").Append(E(Source(category.Name, category.Translations, lang))).Append("</h2>\n")
              .Append("<ul class=\"items\">\n");
            foreach (var item in items)
            {
                // Kaynak dil aynen kalır; çeviri yoksa kaynak dile düşülür.
                GuestMenuText? t = lang != "tr" && item.Translations is not null
                    && item.Translations.TryGetValue(lang, out var tt) ? tt : null;
                // The extra class makes the CSS strike through the name and price of an
                // unavailable item.
                sb.Append(item.IsAvailable ? "<li class=\"item\">" : "<li class=\"item unavailable\">");
                // The name comes from the item's translation when there is one for the current
                // language; otherwise the source name is used.
                sb.Append("<div class=\"row\"><h3>").Append(E(t?.Name ?? item.Name))
                  .Append("</h3><span class=\"price\">")
                  .Append(E(MenuPriceListRenderer.FormatMoney(item.Price))).Append("</span></div>");
                // In Turkish the badge shows the cashier's availability note, or "Şu an yok" when
                // the note is null. Other languages get the fixed UI string.
                if (!item.IsAvailable)
                {
                    // Kasa notu çevrilmez; yalnız Türkçede gösterilir.
                    sb.Append("<span class=\"na\">")
                      .Append(E(isTr ? item.AvailabilityNote ?? "Şu an yok" : GuestMenuStrings.Ui_(lang, "unavailable")))
                      .Append("</span>");
                }
                // The fallback works per field: a translation whose Description is null still
                // shows the source description.
                var desc = t?.Description ?? item.Description;
                if (desc is not null)
                    sb.Append("<p class=\"desc\">").Append(E(desc)).Append("</p>");

                // Boş satır yazılmaz; hassasiyetler renk değil metin + ikonla verilir.
                if (HasFood(item))
                    RenderFood(sb, item, lang);
                // Each option group becomes one line: the group name, then its options joined by "
                // · ".
                foreach (var group in item.OptionGroups)
                {
                    var delta = group.Options.Select(
                        o =>
                        {
                            // When FormatDelta returns an empty string, the option shows its name
                            // only.
                            var d = MenuPriceListRenderer.FormatDelta(o.PriceDelta);
                            var n = Source(o.Name, o.Translations, lang);
                            // Name and delta are encoded separately here, so the join below
                            // appends already-encoded text.
                            return d.Length == 0 ? E(n) : E(n) + " " + E(d);
                        });
                    // Only groups that are not required get the suffix, e.g. a group "Sauce"
                    // becomes "Sauce (" + optional text + ")".
                    var req = group.IsRequired ? string.Empty : " (" + GuestMenuStrings.Ui_(lang, "optional") + ")";
                    // The group label and its suffix are encoded together. The option list is
                    // appended as is, because each part was encoded in the select.
                    sb.Append("<p class=\"opts\">")
                      .Append(E(Source(group.Name, group.Translations, lang) + req))
                      .Append(": ").Append(string.Join(" · ", delta)).Append("</p>");
                }
                sb.Append("</li>\n");
            }
            sb.Append("</ul>\n</section>\n");
        }

        // Without filters every category is kept, empty ones included, so cats can only be empty
        // here when the menu has no categories or a filter removed every item. The two cases get
        // different messages.
        if (menu.Categories.Count == 0)
            sb.Append("<p>").Append(E(GuestMenuStrings.Ui_(lang, "empty"))).Append("</p>\n");
        else if (cats.Count == 0)
            sb.Append("<p class=\"notice\">").Append(E(GuestMenuStrings.Ui_(lang, "nomatch"))).Append("</p>\n");
        // Main closes even when nothing was listed, so the footer always follows.
        sb.Append("</main>\n<footer>\n");
        // The VAT line appears only when the menu says its prices include VAT.
        if (menu.PricesIncludeVat)
            sb.Append("<p>").Append(E(GuestMenuStrings.Ui_(lang, "vat"))).Append("</p>\n");
        // The allergen note appears only when some item carries food data.
        if (hasFood)
            sb.Append("<p>").Append(E(GuestMenuStrings.Ui_(lang, "allergennote"))).Append("</p>\n");
        // Adres ve alt not da METİNDİR; satır satır kodlanarak yazılır.
        var address = theme?.Address;
        // The address and footer note go through MultiLine, so line breaks survive while their
        // text stays encoded.
        if (address is { Length: > 0 })
            sb.Append("<p class=\"footnote\">").Append(MultiLine(address)).Append("</p>\n");
        var footerNote = theme?.FooterNote;
        if (footerNote is { Length: > 0 })
            sb.Append("<p class=\"footnote\">").Append(MultiLine(footerNote)).Append("</p>\n");
        // Alt satır, üstteki uyarıyla aynı cümle.
        sb.Append("<p>").Append(E(disclaimer)).Append("</p>\n</footer>\n</body>\n</html>\n");
        // The result is the whole document, from the doctype to the closing html tag.
        return sb.ToString();
    }

    /// <summary>Tek başlık ve tek mesajdan oluşan basit bilgi sayfası.</summary>
    public static string RenderMessage(string heading, string message)
    {
        var sb = new StringBuilder(2048);
        // With no css argument Head falls back to Css and the language "tr", so this page never
        // gets ExtraCss or a theme.
        Head(sb, "Menü");
        // The heading and message are encoded, and the footer is a fixed Turkish sentence.
        sb.Append("<header>\n<h1>").Append(E(heading)).Append("</h1>\n</header>\n")
          .Append("<main>\n<p class=\"notice\">").Append(E(message)).Append("</p>\n</main>\n")
          .Append("<footer>\n<p>")
          .Append(E("Basılı fiyat listesini garsonunuzdan isteyebilirsiniz."))
          .Append("</p>\n</footer>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Çok satırlı metin (adres, karşılama, not): satır sonu <c>&lt;br&gt;</c>'ye
    /// çevrilir, geri kalan her şey HTML-kodlanır.
    /// </summary>
    public static string MultiLine(string value)
        => string.Join("<br>", value.Split('\n').Select(E));

    /// <summary>
    /// A null css means the default Css, and lang defaults to "tr".
    /// </summary>
    private static void Head(StringBuilder sb, string title, string? css = null,
                             string lang = "tr")
    {
        // The robots meta asks search engines not to index or follow the page. The referrer meta
        // stops the browser from sending this page's URL in the Referer header.
        sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(E(lang)).Append("\">\n<head>\n")
            .Append("<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<meta name=\"robots\" content=\"noindex, nofollow\">\n")
            .Append("<meta name=\"referrer\" content=\"no-referrer\">\n") // URL token'ı hiçbir yere sızmasın
            .Append("<title>").Append(E(title)).Append("</title>\n")
            .Append("<style>").Append(css ?? Css).Append("</style>\n</head>\n<body>\n");
    }

    /// <summary>Saat Türkiye (UTC+3, yaz saati uygulamaz).</summary>
    private static string FormatTurkeyTime(DateTime utc)
    {
        // SpecifyKind only relabels the value, and a fixed 3 hours is then added with no
        // daylight-saving rule. For example, 21:30 UTC becomes 00:30 on the next day.
        var ist = DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddHours(3);
        return ist.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>HTML-kodlar (&amp; &lt; &gt; &quot; &#39;).</summary>
    public static string E(string value)
    {
        // The 16 extra characters leave room for a few entity expansions before the builder must
        // grow.
        var sb = new StringBuilder(value.Length + 16);
        foreach (var ch in value)
        {
            // Only these five characters are replaced; newlines and everything else are copied
            // unchanged. For example, a<"b" becomes a&lt;&quot;b&quot;.
            sb.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => ch.ToString(),
            });
        }

        return sb.ToString();
    }

    /// <summary>Besin kalemi var mı: alerjen, iz veya diyet etiketi.</summary>
    private static bool HasFood(GuestMenuItem i)
        => (i.Allergens is { Count: > 0 }) || (i.Traces is { Count: > 0 }) || (i.Tags is { Count: > 0 });

    /// <summary>
    /// This matches the condition for the controls but ignores LinkBase, so ExtraCss can be
    /// included on a page that shows no controls.
    /// </summary>
    private static bool HasExtras(GuestMenu menu)
        => (menu.Languages is { Count: > 0 }) || menu.Categories.Any(static c => c.Items.Any(HasFood));

    /// <summary>
    /// Render calls this only when LinkBase is non-null and the menu has languages or food data.
    /// The method writes one div holding a language bar, a filter form or both.
    /// </summary>
    private static void RenderControls(StringBuilder sb, GuestMenu menu, GuestMenuView v,
                                       Func<string, string> ui, bool hasFood)
    {
        sb.Append("<div class=\"ctl\">\n");
        if (menu.Languages is { Count: > 0 })
        {
            sb.Append("<nav aria-label=\"").Append(E(ui("language"))).Append("\" class=\"langs\">");
            // The list always starts with "tr", followed by the menu's languages in their stored
            // order.
            foreach (var l in new[] { "tr" }.Concat(menu.Languages))
            {
                // Each language link keeps the current tag and exclude filters and changes only
                // the language.
                sb.Append("<a lang=\"").Append(E(l)).Append("\" hreflang=\"").Append(E(l))
                  .Append("\" href=\"").Append(Link(v, l, v.Tags, v.Exclude)).Append('"');
                // The active language is marked with aria-current, which ExtraCss shows with
                // inverted colours.
                if (l == v.Lang) sb.Append(" aria-current=\"true\"");
                sb.Append('>').Append(E(GuestMenuStrings.LanguageName(l))).Append("</a>");
            }
            sb.Append("</nav>\n");
        }

        if (hasFood)
        {
            // The details element starts open while a filter is active, so the current selections
            // are visible.
            sb.Append("<details").Append(v.HasFilter ? " open" : "").Append("><summary>")
              .Append(E(ui("filters"))).Append("</summary>\n");
            sb.Append("<form method=\"get\" action=\"/guest/menu\">\n");
            // t bağlantı tabanından alınır ve gizli alanla geri gönderilir.
            var t = v.LinkBase!.Contains("t=", StringComparison.Ordinal)
                ? v.LinkBase!.Substring(v.LinkBase!.IndexOf("t=", StringComparison.Ordinal) + 2) : "";
            // The value is everything after the first "t=" in LinkBase, e.g. "?t=abc" gives "abc".
            // It is empty when LinkBase has no "t=".
            sb.Append("<input type=\"hidden\" name=\"t\" value=\"").Append(t).Append("\">\n");
            // The current language is sent back with the form, so applying filters keeps the
            // language.
            sb.Append("<input type=\"hidden\" name=\"lang\" value=\"").Append(E(v.Lang)).Append("\">\n");
            sb.Append("<fieldset><legend>").Append(E(ui("only"))).Append("</legend>");
            // The tag checkboxes use the name "f", skip the "spicy" tag, and are pre-checked when
            // the current view already includes the tag.
            foreach (var (code, _) in MenuI18nCodes.Tags.Where(tag => tag.Item1 != "spicy"))
            {
                sb.Append("<label><input type=\"checkbox\" name=\"f\" value=\"").Append(code).Append('"')
                  .Append(v.Tags.Contains(code) ? " checked" : "").Append("> ")
                  .Append(E(GuestMenuStrings.Tag(v.Lang, code))).Append("</label>");
            }
            sb.Append("</fieldset>\n<fieldset><legend>").Append(E(ui("without"))).Append("</legend>");
            // The allergen checkboxes use the name "x" and are pre-checked when the allergen is
            // already excluded.
            foreach (var (code, _) in MenuI18nCodes.Allergens)
            {
                sb.Append("<label><input type=\"checkbox\" name=\"x\" value=\"").Append(code).Append('"')
                  .Append(v.Exclude.Contains(code) ? " checked" : "").Append("> ")
                  .Append(GuestMenuStrings.AllergenIcon(code)).Append(' ')
                  .Append(E(GuestMenuStrings.Allergen(v.Lang, code))).Append("</label>");
            }
            sb.Append("</fieldset>\n<button type=\"submit\">").Append(E(ui("apply"))).Append("</button> ");
            // The clear link keeps the language and drops every f and x parameter.
            sb.Append("<a href=\"").Append(Link(v, v.Lang, Array.Empty<string>(), Array.Empty<string>()))
              .Append("\">").Append(E(ui("clear"))).Append("</a>\n");
            sb.Append("<p class=\"meta\">").Append(E(ui("filternote"))).Append("</p>\n</form></details>\n");
        }
        sb.Append("</div>\n");
    }

    /// <summary>
    /// Writes the tags first, then a "contains" line and a "traces" line, each only when its list
    /// has entries. Null tags count as none.
    /// </summary>
    private static void RenderFood(StringBuilder sb, GuestMenuItem item, string lang)
    {
        sb.Append("<div class=\"food\">");
        foreach (var tag in item.Tags ?? Array.Empty<string>())
        {
            sb.Append("<span class=\"tag\">").Append(GuestMenuStrings.TagIcon(tag)).Append(' ')
              .Append(E(GuestMenuStrings.Tag(lang, tag))).Append("</span>");
        }
        if (item.Allergens is { Count: > 0 })
        {
            // The icons are aria-hidden, so screen readers read only the allergen names, which are
            // joined by ", ".
            sb.Append("<p class=\"food-contains\"><strong>").Append(E(GuestMenuStrings.Ui_(lang, "contains")))
              .Append(":</strong> ").Append(string.Join(", ", item.Allergens.Select(a =>
                  "<span class=\"al\"><span aria-hidden=\"true\">" + GuestMenuStrings.AllergenIcon(a) + "</span> "
                  + E(GuestMenuStrings.Allergen(lang, a)) + "</span>"))).Append("</p>");
        }
        // Traces use the same markup as allergens under their own label.
        if (item.Traces is { Count: > 0 })
        {
            sb.Append("<p class=\"food-traces\"><strong>").Append(E(GuestMenuStrings.Ui_(lang, "traces")))
              .Append(":</strong> ").Append(string.Join(", ", item.Traces.Select(a =>
                  "<span class=\"al\"><span aria-hidden=\"true\">" + GuestMenuStrings.AllergenIcon(a) + "</span> "
                  + E(GuestMenuStrings.Allergen(lang, a)) + "</span>"))).Append("</p>");
        }
        sb.Append("</div>");
    }

    /// <summary>Filtreye göre kalem görünürlüğü.</summary>
    private static bool ItemVisible(GuestMenuItem i, GuestMenuView v)
    {
        // With no filter active every item is shown, with or without food data.
        if (!v.HasFilter) return true;
        // Filtre açıkken besin bilgisi olmayan kalem gizlenir.
        if (!HasFood(i)) return false;
        // Dahil edilenlerin HEPSİ olmalı; hariç edilenlerden BİRİ bile varsa ELENİR.
        if (v.Tags.Any(t => !(i.Tags?.Contains(t) ?? false))) return false;
        // With the filters f=vegan and x=gluten, an item tagged vegan and containing milk stays,
        // while one that contains gluten or has null tags is hidden. Traces are never checked
        // here.
        return !v.Exclude.Any(a => i.Allergens?.Contains(a) ?? false);
    }

    /// <summary>
    /// Appends lang, then one f per tag and one x per exclude to LinkBase, each value escaped. The
    /// separator is written as &amp;amp; because the result goes into an href. For example,
    /// "/guest/menu?t=abc" with lang "en" and tag "vegan" gives
    /// "/guest/menu?t=abc&amp;amp;lang=en&amp;amp;f=vegan".
    /// </summary>
    private static string? Link(GuestMenuView v, string lang, IEnumerable<string> tags, IEnumerable<string> exclude)
    {
        var sb = new StringBuilder(v.LinkBase);
        sb.Append("&amp;lang=").Append(Uri.EscapeDataString(lang));
        foreach (var t in tags) sb.Append("&amp;f=").Append(Uri.EscapeDataString(t));
        foreach (var a in exclude) sb.Append("&amp;x=").Append(Uri.EscapeDataString(a));
        return sb.ToString();
    }

    /// <summary>
    /// Çeviri yoksa kaynak dile düşer.
    /// </summary>
    private static string Source(string source, IReadOnlyDictionary<string, GuestMenuText>? t,
                                 string lang)
        => lang == "tr" || t is null || !t.TryGetValue(lang, out var tt) ? source : tt.Name;
}
