/*
 * Builds the guest ordering page as one HTML string. Render picks the stylesheet, adds optional
 * logo, welcome and footnote markup from the theme, and joins them with fixed markup in a set
 * order. Head leaves body and header open, Body2 closes the header and leaves the footer open, and
 * Body3 closes everything, so reordering the pieces in Render breaks the nesting. The page itself
 * carries no menu data: lists start empty, and it loads one deferred script.
 */
namespace Pellenex.Api.Guest;

using Pellenex.Application.Services.Catalog;

public static class GuestOrderPage
{
    /// <summary>
    /// Sets the colour custom properties for light mode and redefines every one of them under
    /// prefers-color-scheme dark; used only when Render gets no theme.
    /// </summary>
    private const string DefaultRoot =
        ":root{color-scheme:light dark;--bg:#fff;--fg:#111;--muted:#444;--line:#ccc;--accent:#8a2c0d;--ok:#1b5e20;--ok-bg:#e8f5e9;--err:#8b1a1a;--err-bg:#fde8e8;--badge:#6b1d1d;--badge-bg:#fde8e8}@media (prefers-color-scheme:dark){:root{--bg:#121212;--fg:#f2f2f2;--muted:#c8c8c8;--line:#444;--accent:#ffb59a;--ok:#c8e6c9;--ok-bg:#1b3a1e;--err:#ffd6d6;--err-bg:#5a1c1c;--badge:#ffd6d6;--badge-bg:#5a1c1c}}";

    /// <summary>
    /// Colours here come only through var(--...) names, so whichever root block precedes this
    /// stylesheet must define them; the 48px minimum heights on buttons, selects, text inputs and
    /// choice labels keep touch targets large.
    /// </summary>
    private const string BodyCss =
        "*{box-sizing:border-box}" +
        "html{-webkit-text-size-adjust:100%}" +
        "body{margin:0;background:var(--bg);color:var(--fg);font:16px/1.5 system-ui,-apple-system,'Segoe UI',Roboto,Arial,sans-serif}" +
        "header,main,footer{max-width:40rem;margin:0 auto;padding:0 16px}" +
        "header{padding-top:20px;padding-bottom:12px;border-bottom:2px solid var(--fg)}" +
        "h1{font-size:1.5rem;margin:0}" +
        ".table{margin:.25rem 0 0;font-weight:600}" +
        ".lead{margin:.5rem 0 0;color:var(--muted)}" +
        ".notice{margin:12px 0 0;padding:12px;border:1px solid var(--line);border-radius:8px;font-weight:600}" +
        ".notice.ok{background:var(--ok-bg);color:var(--ok)}" +
        ".notice.error{background:var(--err-bg);color:var(--err)}" +
        "section{margin-top:24px}" +
        "h2{font-size:1.25rem;margin:0 0 8px;padding-bottom:4px;border-bottom:1px solid var(--line)}" +
        "ul{list-style:none;margin:0;padding:0}" +
        "li.item,li.cart-line,li.request{padding:12px 0;border-bottom:1px solid var(--line)}" +
        ".row{display:flex;justify-content:space-between;gap:12px;align-items:baseline}" +
        "h3{font-size:1.05rem;margin:0;font-weight:600}" +
        ".price{font-weight:700;white-space:nowrap}" +
        ".desc,.note{display:block;margin:4px 0 0;color:var(--muted)}" +
        ".na{display:inline-block;margin-top:4px;padding:2px 8px;border-radius:4px;background:var(--badge-bg);color:var(--badge);font-weight:700;font-size:.9rem}" +
        "li.unavailable h3,li.unavailable .price{text-decoration:line-through}" +
        "button,select,input[type=text]{font:inherit;min-height:48px;border-radius:8px}" +
        "button{margin-top:8px;padding:0 16px;border:1px solid var(--fg);background:var(--bg);color:var(--fg);cursor:pointer}" +
        "button.primary,button#send{background:var(--accent);border-color:var(--accent);color:var(--bg);font-weight:700;width:100%}" +
        "button:disabled{opacity:.5;cursor:not-allowed}" +
        "button:focus-visible,select:focus-visible,input:focus-visible{outline:3px solid var(--accent);outline-offset:2px}" +
        "select,input[type=text]{display:block;width:100%;padding:0 12px;border:1px solid var(--line);background:var(--bg);color:var(--fg)}" +
        "fieldset{margin:8px 0;padding:8px 12px;border:1px solid var(--line);border-radius:8px}" +
        "legend{font-weight:600}" +
        "label.choice{display:flex;align-items:center;gap:12px;min-height:48px}" +
        "label.choice input{width:24px;height:24px}" +
        ".field-error{color:var(--err);font-weight:600;margin:4px 0 0}" +
        ".estimate{color:var(--muted);margin:8px 0 0}" +
        "li.request strong{display:block}" +
        "li.status-rejected strong,li.status-expired strong{color:var(--err)}" +
        "li.status-accepted strong{color:var(--ok)}" +
        "footer{margin-top:24px;padding-top:12px;padding-bottom:32px;border-top:1px solid var(--line);color:var(--muted)}" +
        "footer p{margin:.25rem 0}";

    /// <summary>
    /// Sits inside the header right after any logo; the table paragraph is empty in the markup.
    /// </summary>
    private const string Body1 =
        "<h1 id=\"title\">Menü</h1>\n" +
        "<p class=\"table\" id=\"table\"></p>\n";

    /// <summary>
    /// Starts inside the header, which is why welcome text goes before it, and ends with the footer
    /// still open for an optional footnote. The ordering and service sections carry the hidden
    /// attribute and the send button is disabled, so none of them is usable from the markup alone.
    /// </summary>
    private const string Body2 =
        "<p class=\"lead\">Siparişiniz garson onayından sonra hazırlanır.</p>\n" +
        "<p class=\"notice\" id=\"state\" role=\"status\" aria-live=\"polite\">Yükleniyor…</p>\n" +
        "<div id=\"restart\"></div>\n" +
        "<noscript><p class=\"notice\">Sipariş istemek için tarayıcınızda JavaScript açık olmalı. Menüyü garsonunuzdan isteyebilirsiniz.</p></noscript>\n" +
        "</header>\n" +
        "<main>\n" +
        "<div id=\"menu\"></div>\n" +
        "<section id=\"ordering\" aria-labelledby=\"cart-h\" hidden>\n" +
        "<h2 id=\"cart-h\">Sepetiniz</h2>\n" +
        "<p id=\"cart-empty\">Sepetiniz boş. Menüden ürün ekleyin.</p>\n" +
        "<ul id=\"cart\"></ul>\n" +
        "<p class=\"estimate\" id=\"estimate\" aria-live=\"polite\"></p>\n" +
        "<button type=\"button\" id=\"send\" disabled>Garsona gönder (onay bekler)</button>\n" +
        "</section>\n" +
        "<section id=\"service\" aria-labelledby=\"service-h\" hidden>\n" +
        "<h2 id=\"service-h\">Garson</h2>\n" +
        "<button type=\"button\" id=\"call-waiter\">Garson çağır</button>\n" +
        "<button type=\"button\" id=\"call-bill\">Hesap iste</button>\n" +
        "<p id=\"service-msg\" role=\"status\" aria-live=\"polite\"></p>\n" +
        "</section>\n" +
        "<section aria-labelledby=\"req-h\">\n" +
        "<h2 id=\"req-h\">İstekleriniz</h2>\n" +
        "<p id=\"requests-empty\">Henüz istek göndermediniz.</p>\n" +
        "<ul id=\"requests\" aria-live=\"polite\"></ul>\n" +
        "</section>\n" +
        "<section aria-labelledby=\"table-h\">\n" +
        "<h2 id=\"table-h\">Masanızdaki sipariş</h2>\n" +
        "<p id=\"table-order-empty\">Masanızda henüz onaylanmış sipariş yok.</p>\n" +
        "<ul id=\"table-order\"></ul>\n" +
        "</section>\n" +
        "</main>\n" +
        "<footer>\n" +
        "<p>Hesap için garsonunuzu çağırın.</p>\n";

    /// <summary>
    /// Closes footer, body and html, so it must be the last piece joined.
    /// </summary>
    private const string Body3 =
        "<p>Basılı fiyat listesini garsonunuzdan isteyebilirsiniz.</p>\n" +
        "</footer>\n" +
        "</body>\n</html>\n";

    /// <summary>
    /// A null theme yields the built-in colours and no logo, welcome or footnote.
    /// </summary>
    public static string Render(GuestMenuTheme? theme)
    {
        // Theme overrides come after BodyCss so that, for selectors of equal weight, the later
        // theme rules win in the cascade.
        string css = theme == null ? DefaultRoot + BodyCss : QrMenuThemeCss.Root(theme) + BodyCss + QrMenuThemeCss.Overrides(theme);
        // The image has no src and starts hidden; data-v is formatted with the invariant culture
        // so the attribute does not depend on server culture settings.
        string logoMarkup = theme != null && theme.HasLogo
            ? "<img class=\"logo\" id=\"logo\" hidden alt=\"Logo\" " +
              "data-v=\"" + theme.LogoVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\">\n"
            : string.Empty;
        // Null and empty text both skip the paragraph; non-empty text goes through
        // GuestMenuHtmlRenderer.MultiLine before insertion.
        string welcomeMarkup = theme?.WelcomeText is { Length: > 0 } w
            ? "<p class=\"welcome\">" + GuestMenuHtmlRenderer.MultiLine(w) + "</p>\n"
            : string.Empty;
        // Same rule as the welcome text, but this paragraph lands inside the footer that Body2
        // leaves open.
        string footnoteMarkup = theme?.FooterNote is { Length: > 0 } f
            ? "<p class=\"footnote\">" + GuestMenuHtmlRenderer.MultiLine(f) + "</p>\n"
            : string.Empty;
        return Head(css) + logoMarkup + Body1 + welcomeMarkup + Body2 + footnoteMarkup + Body3;
    }

    /// <summary>
    /// Returns everything up to and including the opening body and header tags, which the later
    /// pieces close.
    /// </summary>
    private static string Head(string css)
    {
        // Defer makes the script run only after the whole document is parsed, so every id in the
        // body exists by then; the robots and referrer meta tags keep the page out of indexes and
        // stop it sending a referrer.
        return "<!DOCTYPE html>\n" +
               "<html lang=\"tr\">\n" +
               "<head>\n" +
               "<meta charset=\"utf-8\">\n" +
               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
               "<meta name=\"robots\" content=\"noindex, nofollow\">\n" +
               "<meta name=\"referrer\" content=\"no-referrer\">\n" + "<title>Sipariş iste</title>\n" +
               "<style>" + css + "</style>\n" +
               "<script src=\"/guest/assets/order.js\" defer></script>\n" +
               "</head>\n" +
               "<body>\n" + "<header>\n";
    }
}
