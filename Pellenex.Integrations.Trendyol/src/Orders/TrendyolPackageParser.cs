/*
 * Turns one Trendyol package JSON string into a PlatformOrder, and offers small readers for
 * status, id, modification time and item ids that each parse the same string again on their own.
 * TryParse reads the root once. It rejects non-objects and packages without an id or a lines
 * array, works out the order type from the pickup and marker flags, builds lines through ParseLine
 * and the recursive CollectModifier, and then reads the customer, payment, app and price blocks.
 * Every public entry catches JsonException and returns null or an empty list instead of throwing.
 * The private Str, Dec, Bool and Obj helpers give null or false for absent or wrongly typed
 * properties, so a missing field never stops the parse.
 */
using System.Text.Json;
using Pellenex.Integrations.Platform;

namespace Pellenex.Integrations.Trendyol.Orders;

/// <summary>
/// TYE paket JSON'u → <see cref="PlatformOrder"/> (saf fonksiyon; <c>docs/TRENDYOL_TYE.md §3.3–3.6 + §5</c>).
/// </summary>
/// <remarks>
/// Platformlar tek paket şemasını paylaşır; ayrım <c>userInformation.appName</c> ile: "Galaxy" = Getir,
/// geri kalanı Trendyol Yemek. Bilinmeyen satırlar atlanır.
/// </remarks>
public static class TrendyolPackageParser
{
    public const string TrendyolApp = "Trendyol Yemek";
    public const string GetirApp = "GetirYemek";

    /// <summary>
    /// Matched case-insensitively inside address1, firstName or company; a hit makes the order
    /// OwnDelivery, withholds the phone and leaves the address out.
    /// </summary>
    private const string MaskMarker = "Uber Eats Trendyol Go";

    /// <summary>Paket JSON'unu parse eder; geçersiz/beklenmedik şekilde <c>null</c> döner (atlanır).</summary>
    public static PlatformOrder? TryParse(string json)
    {
        // Only JsonException is caught; a malformed string returns null so the caller can skip the
        // package.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Str returns numeric values as raw text, so an id of 12345 becomes "12345"; a missing
            // or blank id rejects the whole package.
            var packageId = Str(root, "id");
            if (string.IsNullOrWhiteSpace(packageId)) return null;
            if (!root.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array) return null;

            var address = Obj(root, "address");
            // Trendyol Go marker'ı hem adres satırı hem alıcı adı/firma alanında gelebilir → "V'den teslim" ayrımı
            var hasMarker = address is { } a0
                && ((Str(a0, "address1")?.Contains(MaskMarker, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (Str(a0, "firstName")?.Contains(MaskMarker, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (Str(a0, "company")?.Contains(MaskMarker, StringComparison.OrdinalIgnoreCase) ?? false));

            // Store pickup takes priority over the marker: a pickup package whose address carries
            // the marker is still Pickup.
            var orderType = Bool(root, "storePickupSelected") ? "Pickup" : hasMarker ? "OwnDelivery" : "VendorDelivery";

            var outLines = new List<PlatformOrderLine>();
            foreach (var l in lines.EnumerateArray())
            {
                if (l.ValueKind != JsonValueKind.Object) continue;
                // ParseLine returns null when every item of a line is cancelled, so fully
                // cancelled lines drop out of the order and out of linesTotal.
                var line = ParseLine(l);
                if (line is not null) outLines.Add(line);
            }

            var customer = Obj(root, "customer");
            // Blank name parts are filtered out before joining, so a lone lastName gives just that
            // name; with no usable part the result is "", which later becomes a null CustomerName.
            var customerName = customer is { } c
                ? string.Join(' ', new[] { Str(c, "firstName"), Str(c, "lastName") }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim()
                : "";

            var (paidByCard, payment) = ParsePayment(Obj(root, "payment"));

            var appName = Obj(root, "userInformation") is { } u ? Str(u, "appName") : null;
            // Only an appName of "Galaxy", in any case, maps to GetirApp; a missing
            // userInformation or any other value falls back to TrendyolApp.
            var app = string.Equals(appName, "Galaxy", StringComparison.OrdinalIgnoreCase) ? GetirApp : TrendyolApp;

            var linesTotal = outLines.Sum(x => x.PaidPrice);

            // PaymentStatus is "paid" for card or meal-card payments and "pending" otherwise;
            // Address is filled only for VendorDelivery, and the phone is withheld whenever the
            // marker was found.
            return new PlatformOrder(
                Token: packageId,
                Code: Blank(Str(root, "orderNumber")),
                ShortCode: Blank(Str(root, "orderCode")),
                OrderType: orderType,
                IsTest: Bool(root, "testPackage"),
                IsPreOrder: false,
                PaymentStatus: paidByCard ? "paid" : "pending",
                PaymentType: payment,
                CustomerName: customerName.Length == 0 ? null : customerName,
                CustomerPhone: address is { } a1 && !hasMarker ? Blank(Str(a1, "phone")) : null,
                Address: orderType == "VendorDelivery" ? FormatAddress(address) : null,
                CustomerComment: Blank(Str(root, "customerNote")),
                ExpiryUtc: null,
                Lines: outLines,
                PriceJson: BuildPriceJson(root),
                SourceApp: app,
                ReferenceTotal: ReferenceTotal(root, linesTotal));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Paketin <c>packageStatus</c> değeri.</summary>
    public static string? Status(string json) => ReadRoot(json, r => Str(r, "packageStatus"));

    /// <summary>Paketin <c>id</c>'si.</summary>
    public static string? PackageId(string json) => ReadRoot(json, r => Blank(Str(r, "id")));

    /// <summary>Paketin son değişim zamanı (epoch ms).</summary>
    public static long? ModificationMs(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The value must be a JSON number that fits in Int64; a string or fractional value
            // yields null.
            return root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty("packageModificationDate", out var p)
                   && p.ValueKind == JsonValueKind.Number
                   && p.TryGetInt64(out var v) ? v : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Aktif (iptal edilmemiş) paket <c>packageItemId</c>'leri; hiçbiri aktif değilse tümü.</summary>
    public static IReadOnlyList<string> ItemIds(string json)
    {
        // Ids are collected twice: active holds items without isCancelled true, while all holds
        // every non-empty id, so a package whose items are all cancelled still yields its ids.
        var active = new List<string>();
        var all = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            {
                foreach (var l in lines.EnumerateArray())
                {
                    if (l.ValueKind != JsonValueKind.Object || !l.TryGetProperty("items", out var items)
                        || items.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var i in items.EnumerateArray())
                    {
                        var pid = Str(i, "packageItemId");
                        if (pid is null || pid.Length == 0) continue;
                        all.Add(pid);
                        if (!Bool(i, "isCancelled"))
                            active.Add(pid);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        // If parsing failed, both lists are empty and an empty list is returned, never null.
        return active.Count > 0 ? active : all;
    }

    /// <summary>
    /// Shared by Status and PackageId: it parses the string, passes the root object to the reader,
    /// and returns null for a non-object root or malformed JSON.
    /// </summary>
    private static string? ReadRoot(string json, Func<JsonElement, string?> read)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? read(doc.RootElement) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --- satır -------------------------------------------------------------

    private static PlatformOrderLine? ParseLine(JsonElement l)
    {
        // çok-adet satır: aktif öğeleri say, toplam = birim × aktif sayı (§3.7)
        var quantity = 1m;
        // Quantity is the number of items not flagged isCancelled, so three items with one
        // cancelled give 2; a line without an items array keeps quantity 1.
        if (l.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            var active = items.EnumerateArray().Count(i => !Bool(i, "isCancelled"));
            if (active == 0) return null;
            quantity = active;
        }

        var extras = new List<string>();
        // Gathers the prices of all nested modifiers at any depth; the sum is added per unit
        // before multiplying by quantity.
        decimal childrenTotal = 0m;

        // nested modifier: iç içe modifierProducts (§3.6)
        if (l.TryGetProperty("modifierProducts", out var mods) && mods.ValueKind == JsonValueKind.Array)
            foreach (var m in mods.EnumerateArray())
                CollectModifier(m, extras, ref childrenTotal);

        // düzleştirilmiş notlar (§3.47)
        foreach (var extra in Names(l, "extraIngredients"))
            extras.Add(extra);

        // Removed ingredients become one comment, e.g. ["Soğan","Turşu"] gives "Çıkarılan: Soğan,
        // Turşu"; with none the comment stays null.
        var removed = Names(l, "removedIngredients").ToList();
        var note = removed.Count > 0 ? "Çıkarılan: " + string.Join(", ", removed) : null;

        // A missing or unparseable price counts as 0, so the line is kept with a zero price rather
        // than dropped.
        var unitPrice = Dec(l, "price") ?? 0m;
        // Modifier prices are per item. For example, price 45.50 with a 4.50 modifier and
        // quantity 2 gives 100.00.
        var paidPrice = (unitPrice + childrenTotal) * quantity; // toplam = (birim + modifier) × aktif adet

        return new PlatformOrderLine(
            Name: Str(l, "name") ?? "Ürün",
            Quantity: quantity,
            PaidPrice: paidPrice,
            RemoteCode: Blank(Str(l, "productId")),
            Comment: note,
            Toppings: extras);
    }

    /// <summary>
    /// Works depth-first: the modifier name, then its own extra ingredients, then each child in
    /// order are appended to the shared names list, and every level's price is added to total. A
    /// 3.00 sauce with a 1.50 child adds 4.50.
    /// </summary>
    private static void CollectModifier(JsonElement m, List<string> names, ref decimal total)
    {
        if (m.ValueKind != JsonValueKind.Object) return;
        var name = Str(m, "name");
        if (name is { Length: > 0 }) names.Add(name);
        total += Dec(m, "price") ?? 0m;

        foreach (var extra in Names(m, "extraIngredients")) // modifier'ın iç notu (§3.49)
            names.Add(extra);

        if (m.TryGetProperty("modifierProducts", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var c in children.EnumerateArray())
                CollectModifier(c, names, ref total);
    }

    /// <summary><c>extraIngredients</c>: düz <c>string[]</c> (satır/modifier) veya nesne dizisi (paketin kendi notu).</summary>
    private static IEnumerable<string> Names(JsonElement e, string prop)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in arr.EnumerateArray())
        {
            // String entries contribute their cleaned text and object entries their "name" field;
            // blank results are skipped.
            var name = item.ValueKind == JsonValueKind.String ? PlatformText.Clean(item.GetString()) : Str(item, "name");
            if (!string.IsNullOrWhiteSpace(name))
                yield return name.Trim();
        }
    }

    // --- ödeme -------------------------------------------------------------

    private static (bool PaidByCard, string? Payment) ParsePayment(JsonElement? payment)
    {
        if (payment is not { } p) return (false, null);
        // The raw paymentType is the fallback label; online is true for PAY_WITH_CARD or for any
        // non-empty mealCard string, object or array.
        var type = Str(p, "paymentType");
        var online = string.Equals(type, "PAY_WITH_CARD", StringComparison.OrdinalIgnoreCase)
                     || (p.TryGetProperty("mealCard", out var mc) && mc.ValueKind switch
                     {
                         JsonValueKind.String => !string.IsNullOrWhiteSpace(mc.GetString()),
                         JsonValueKind.Object => mc.EnumerateObject().Any(),
                         JsonValueKind.Array => mc.GetArrayLength() > 0,
                         _ => false
                     });
        // nakit: onDelivery — düz metin (point/cash) veya deneme şablonunda {point,cash:false} nesnesi (§8.1)
        if (!online && p.TryGetProperty("onDelivery", out var od))
        {
            // For an object, the first string-valued property is taken and non-string values such
            // as cash:false are ignored; for any other kind method stays null and paymentType is
            // kept.
            var method = od.ValueKind == JsonValueKind.String
                ? PlatformText.Clean(od.GetString())
                : od.ValueKind == JsonValueKind.Object
                    ? od.EnumerateObject().Where(x => x.Value.ValueKind == JsonValueKind.String)
                        .Select(x => PlatformText.Clean(x.Value.GetString())).FirstOrDefault()
                    : null;
            if (!string.IsNullOrWhiteSpace(method)) type = method;
        }
        return (online, Blank(type));
    }

    /// <summary>Referans toplam: paketin <c>totalPrice</c> değeri.</summary>
    private static decimal? ReferenceTotal(JsonElement r, decimal linesTotal)
    {
        // The package's own totalPrice, read from a number or an invariant-culture string; null
        // when absent.
        return Dec(r, "totalPrice");
    }

    /// <summary>Ham fiyat blokları (§3.7/§3.23) — saklama için; <c>null</c> olmayanlar.</summary>
    private static string BuildPriceJson(JsonElement r)
    {
        // Copies only totalPrice, totalDeliveryPrice, coupon and promotions when present; a JSON
        // null parses to a null node and is omitted, so null fields disappear just like absent
        // ones.
        var obj = new System.Text.Json.Nodes.JsonObject();
        foreach (var k in new[] { "totalPrice", "totalDeliveryPrice", "coupon", "promotions" })
            if (r.TryGetProperty(k, out var v))
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText());
                if (node is not null) obj[k] = node;
            }
        return PlatformText.StripNul(obj.ToJsonString());
    }

    // --- yardımcılar -------------------------------------------------------

    private static string? FormatAddress(JsonElement? a)
    {
        // Parts are joined with single spaces in a fixed order: street, neighborhood, district,
        // city, then labelled building, floor and door, then address2 and the description. For
        // example, apartmentNumber "5" and floor "2" add "Bina 5 Kat 2".
        if (a is not { } x) return null;
        var parts = new List<string?>
        {
            Str(x, "address1"),
            Str(x, "neighborhood"),
            Str(x, "district"),
            Str(x, "city")
        };
        {
            var v = Str(x, "apartmentNumber");
            parts.Add(v is { Length: > 0 } ? "Bina " + v : null);
        }
        {
            var v = Str(x, "floor");
            parts.Add(v is { Length: > 0 } ? "Kat " + v : null);
        }
        {
            var v = Str(x, "doorNumber");
            parts.Add(v is { Length: > 0 } ? "Daire " + v : null);
        }
        parts.Add(Str(x, "address2"));
        parts.Add(Str(x, "addressDescription"));
        var text = string.Join(' ', parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        // When every part is empty the method returns null rather than "".
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static JsonElement? Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// Only strings and numbers are read; booleans, objects, arrays and JSON null all give null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => PlatformText.Clean(v.GetString()),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Only a literal JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static decimal? Dec(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // Numbers are read directly and strings are parsed with the invariant culture, so "12.50"
        // gives 12.50.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var s)) return s;
        return null;
    }
}
