/*
 * Checks and normalizes a screen design spec given as a JSON object, and builds the JSON schema
 * handed to the generator. Validate first rejects unknown keys. It then walks the field groups in
 * a fixed order: texts, layout, orientation and background, discount, fonts, colors, then
 * products. It returns on the first bad value; otherwise it writes each cleaned value or its
 * default into a fresh output object stamped with Version. Colors go through a contrast repair
 * built on Luminance, Contrast and BestOn. The shared catalog arrays feed both OptionsSchema and
 * Validate, so editing a list changes both.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Ai;

/// <summary>
/// İçerik tasarımcısının ürettiği <b>design spec</b>. <see cref="Validate"/> her alanı kataloğa göre
/// sınırlar (enum, aralık, hex renk, yalnız bilinen ürün kimliği, en çok 8) ve <c>v: 1</c> ile normalize eder.
/// </summary>
public static class AiScreenSpec
{
    /// <summary>
    /// Written as the v field of every normalized output; an incoming v is accepted as a key, but
    /// its value is never read.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Inclusive upper bound for discountPercent: 90 passes, 91 fails.
    /// </summary>
    public const int MaxDiscountPercent = 90;
    /// <summary>
    /// Upper bound on the productIds kept in the output; known ids beyond this count are dropped
    /// rather than rejected.
    /// </summary>
    public const int MaxProducts = 8;

    public static readonly string[] Layouts = { "campaign", "products", "split", "poster",
                                                "showcase", "halves", "hero" };
    /// <summary>
    /// The first entry of Orientations and of Backgrounds is the default Validate writes when that
    /// field is absent.
    /// </summary>
    public static readonly string[] Orientations = { "landscape", "portrait" };
    public static readonly string[] Backgrounds = { "solid", "gradient", "photo" };
    /// <summary>Seçilebilir yazı tipleri.</summary>
    public static readonly string[] Fonts = { "barlowCondensed", "barlow", "bebasNeue", "anton", "spaceMono",
                                              "dmMono", "dmSerifDisplay", "crimsonText" };

    /// <summary>Serbest metin alanları: JSON adı, en fazla karakter, zorunlu mu (<c>headline</c> boş olamaz).</summary>
    private static readonly (string Name, int Max, bool Required)[] TextFields =
    {
        ("headline", 60, true),
        ("subheadline", 100, false),
        ("campaignText", 200, false),
        ("priceText", 30, false),
        ("footnote", 120, false),
    };

    /// <summary>Renk alanları; eksikse temanın varsayılanı.</summary>
    private static readonly string[] ColorFields = { "bg", "text", "accent", "accentText" };

    /// <summary>
    /// Tasarımcıya verilen JSON şeması (kılavuz).
    /// </summary>
    public static JsonObject OptionsSchema()
    {
        // These local helpers build a fresh node on each call, because a JsonNode can have only
        // one parent and cannot be shared between properties.
        JsonObject Str() => new() { ["type"] = "string" };
        JsonObject Enum(string[] values) => new()
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)).ToArray()),
        };

        var properties = new JsonObject
        {
            ["headline"] = Str(),
            ["subheadline"] = Str(),
            ["campaignText"] = Str(),
            ["priceText"] = Str(),
            ["footnote"] = Str(),
            ["layout"] = Enum(Layouts),
            ["orientation"] = Enum(Orientations),
            ["background"] = Enum(Backgrounds),
            ["discountPercent"] = new JsonObject { ["type"] = "integer" },
            ["bg"] = Str(),
            ["text"] = Str(),
            ["accent"] = Str(),
            ["accentText"] = Str(),
            ["headingFont"] = Enum(Fonts),
            ["bodyFont"] = Enum(Fonts),
            ["productIds"] = new JsonObject { ["type"] = "array", ["items"] = Str() },
        };

        // Every property is listed as required and extra ones are forbidden, so the generator must
        // emit all fields; Validate itself still accepts any subset and fills in defaults.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(properties.Select(p => (JsonNode)p.Key).ToArray()),
            ["additionalProperties"] = false,
        };

        // Wraps the per-option schema in an object with a single required options array, so one
        // response can carry several candidate specs.
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["options"] = new JsonObject { ["type"] = "array", ["items"] = schema } },
            ["required"] = new JsonArray("options"),
            ["additionalProperties"] = false,
        };
    }

    /// <summary>
    /// Matches exactly a hash and six hex digits, so three-digit shorthand and alpha are rejected;
    /// Luminance relies on this shape when it slices at fixed offsets.
    /// </summary>
    private static readonly Regex HexRegex = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// WCAG göreli parlaklık (<see href="https://www.w3.org/TR/WCAG21/#dfn-relative-luminance">2.1</see>).
    /// Kontrast onarımında kullanılır.
    /// </summary>
    private static double Luminance(string hex)
    {
        double Lin(int v)
        {
            var d = v / 255d;
            // Linearizes one sRGB channel: values at or below the threshold scale linearly, while
            // larger ones follow the power curve. An input of 255 gives 1.0 and 0 gives 0.
            return d <= 0.03928 ? d / 12.92 : Math.Pow((d + 0.055) / 1.055, 2.4);
        }

        // Assumes a #rrggbb string, which callers guarantee through HexRegex or fixed constants;
        // each pair is parsed as base 16.
        var r = Convert.ToInt32(hex.Substring(1, 2), 16);
        var g = Convert.ToInt32(hex.Substring(3, 2), 16);
        var b = Convert.ToInt32(hex.Substring(5, 2), 16);
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    public static double Contrast(string a, string b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        var hi = Math.Max(la, lb);
        var lo = Math.Min(la, lb);
        // Argument order does not matter. For example, white has luminance 1 and black 0, so
        // (1+0.05)/(0+0.05) = 21, the maximum; two equal colors give 1.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>
    /// Returns a failure on the first problem found and never a partial object. A null
    /// knownProductIds means product ids are not filtered against a catalog.
    /// </summary>
    public static Result<JsonObject> Validate(JsonElement spec, IReadOnlySet<string>? knownProductIds)
    {
        if (spec.ValueKind != JsonValueKind.Object)
        {
            return Result.Failure<JsonObject>(Error.Validation("Tasarım belgesi bir JSON nesnesi olmalı."));
        }

        // Bilinmeyen alanlar reddedilir.
        var known = new HashSet<string>(new[] { "v", "layout", "orientation", "background", "discountPercent",
                                                "headingFont", "bodyFont", "productIds" }, StringComparer.Ordinal);
        foreach (var (name, _, _) in TextFields)
        {
            known.Add(name);
        }

        foreach (var color in ColorFields)
        {
            known.Add(color);
        }

        // The key check runs before any value is read, so an unknown key fails even when every
        // other field is valid.
        foreach (var prop in spec.EnumerateObject())
        {
            if (!known.Contains(prop.Name))
            {
                return Result.Failure<JsonObject>(Error.Validation($"Tasarım belgesinde tanınmayan alan: {Clip(prop.Name)}."));
            }
        }

        var output = new JsonObject { ["v"] = Version };

        // Metinler.
        foreach (var (name, max, required) in TextFields)
        {
            var text = "";
            if (spec.TryGetProperty(name, out var el))
            {
                if (el.ValueKind != JsonValueKind.String)
                {
                    return Result.Failure<JsonObject>(Error.Validation($"'{name}' metin olmalı."));
                }

                // Length is measured after cleaning, so "  a   b " counts as 3 characters.
                text = Clean(el.GetString() ?? "");
            }

            // A headline made only of spaces or control characters cleans to empty and fails here;
            // optional fields are written as empty strings instead.
            if (required && text.Length == 0)
            {
                return Result.Failure<JsonObject>(Error.Validation($"'{name}' boş olamaz."));
            }

            // Over-long text is rejected, not truncated; a 61-character headline fails.
            if (text.Length > max)
            {
                return Result.Failure<JsonObject>(Error.Validation($"'{name}' en fazla {max} karakter olabilir."));
            }

            output[name] = text;
        }

        // Enum'lar (verilmezse varsayılan).
        var layout = "campaign";
        if (spec.TryGetProperty("layout", out var layoutEl))
        {
            // ValueKind is tested first because GetString throws on non-string elements.
            if (layoutEl.ValueKind != JsonValueKind.String || !Layouts.Contains(layoutEl.GetString()))
            {
                return Result.Failure<JsonObject>(Error.Validation($"'layout' şunlardan biri olmalı: {string.Join(", ", Layouts)}."));
            }

            layout = layoutEl.GetString()!;
        }

        output["layout"] = layout;

        foreach (var (name, values) in new[] { ("orientation", Orientations), ("background", Backgrounds) })
        {
            var value = values[0];
            if (spec.TryGetProperty(name, out var el))
            {
                if (el.ValueKind != JsonValueKind.String || !values.Contains(el.GetString()))
                {
                    return Result.Failure<JsonObject>(Error.Validation($"'{name}' şunlardan biri olmalı: {string.Join(", ", values)}."));
                }

                value = el.GetString()!;
            }

            output[name] = value;
        }

        // İndirim.
        var discount = 0;
        if (spec.TryGetProperty("discountPercent", out var discountEl))
        {
            // TryGetInt32 rejects fractions and out-of-range numbers, so 12.5 or 1e10 fail and 12
            // passes; the range check then allows 0 through MaxDiscountPercent.
            if (discountEl.ValueKind != JsonValueKind.Number || !discountEl.TryGetInt32(out discount) ||
                discount < 0 || discount > MaxDiscountPercent)
            {
                return Result.Failure<JsonObject>(Error.Validation($"'discountPercent' 0 ile {MaxDiscountPercent} arasında tam sayı olmalı."));
            }
        }

        output["discountPercent"] = discount;

        // Yazı tipleri (verilmezse varsayılan).
        foreach (var (name, fallback) in new[] { ("headingFont", "barlowCondensed"), ("bodyFont", "barlow") })
        {
            var value = fallback;
            if (spec.TryGetProperty(name, out var el))
            {
                if (el.ValueKind != JsonValueKind.String || !Fonts.Contains(el.GetString()))
                {
                    return Result.Failure<JsonObject>(Error.Validation($"'{name}' bilinen bir yazı tipi olmalı."));
                }

                value = el.GetString()!;
            }

            output[name] = value;
        }

        // Renkler.
        var colors = new Dictionary<string, string>
        {
            ["bg"] = "#101410", ["text"] = "#f2f5ec", ["accent"] = "#b7eb79", ["accentText"] = "#15210e",
        };
        foreach (var color in ColorFields)
        {
            if (spec.TryGetProperty(color, out var el))
            {
                // An absent color keeps its default from the dictionary above, and a present one
                // must match HexRegex.
                if (el.ValueKind != JsonValueKind.String || !HexRegex.IsMatch(el.GetString() ?? ""))
                {
                    return Result.Failure<JsonObject>(Error.Validation($"'{color}' #rrggbb biçiminde bir renk olmalı."));
                }

                // Accepted hex is lowercased, so #ABCDEF is stored as #abcdef.
                colors[color] = el.GetString()!.ToLowerInvariant();
            }
        }

        // Kontrast onarımı: bg/text en az 4.5, accent/accentText en az 3.0 olmalı; altındaysa
        // yazı rengi siyah/beyazdan daha okunaklı olanıyla değiştirilir.
        if (Contrast(colors["bg"], colors["text"]) < 4.5)
        {
            colors["text"] = BestOn(colors["bg"]); // okunabilir yazı: siyah/beyaz
        }

        // Repair only replaces the text-side color, never bg or accent. It runs after defaults and
        // inputs are merged, so a supplied text color is also checked against the default bg.
        if (Contrast(colors["accent"], colors["accentText"]) < 3.0)
        {
            colors["accentText"] = BestOn(colors["accent"]); // okunabilir aksan metni
        }

        // Written after repair and in ColorFields order, so the output always holds all four color
        // keys.
        foreach (var color in ColorFields)
        {
            output[color] = colors[color];
        }

        // Ürünler: yalnız bilinen kimlikler (bilinen küme verilmezse hepsi), tekrarsız, en çok 8.
        var products = new JsonArray();
        if (spec.TryGetProperty("productIds", out var productsEl))
        {
            if (productsEl.ValueKind != JsonValueKind.Array)
            {
                return Result.Failure<JsonObject>(Error.Validation("'productIds' bir liste olmalı."));
            }

            // Duplicates are judged on the canonical Guid string, so the same id in different
            // letter case or wrapped in braces counts once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in productsEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.String || !Guid.TryParse(el.GetString(), out var id))
                {
                    return Result.Failure<JsonObject>(Error.Validation("'productIds' ürün kimliği (Guid) içermeli."));
                }

                // ToString yields the hyphenated lowercase form, which is the form looked up in
                // knownProductIds.
                var canonical = id.ToString();
                // Ids absent from the known set are skipped rather than failing the spec.
                if (knownProductIds is null || knownProductIds.Contains(canonical))
                {
                    if (seen.Add(canonical))
                    {
                        // Checked only after a new id is recorded, so once eight are kept the loop
                        // stops and later entries are not examined.
                        if (products.Count >= MaxProducts)
                        {
                            break;
                        }

                        products.Add(canonical);
                    }
                }
            }
        }

        output["productIds"] = products;

        return Result.Success(output);
    }

    private static string Clean(string s)
    {
        // Denetim karakterleri atılır; ardışık boşluklar tek boşluğa çekilir.
        var printable = new string(s.Where(c => !char.IsControl(c) || c == ' ').ToArray());
        // Only the plain space separates words; tabs and newlines are control characters already
        // removed above, so "a\tb" becomes "ab".
        return string.Join(' ', printable.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Shortens an unknown key to its first 30 characters before it goes into the error message.
    /// </summary>
    private static string Clip(string s) => s.Length > 30 ? s[..30] : s;

    /// <summary>
    /// Picks whichever of white or black contrasts more with the given color; a tie goes to white.
    /// </summary>
    private static string BestOn(string bg) =>
        Contrast(bg, "#ffffff") >= Contrast(bg, "#000000") ? "#ffffff" : "#000000";
}
