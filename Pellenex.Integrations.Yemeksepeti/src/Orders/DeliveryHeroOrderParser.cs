using System.Globalization;
using System.Text.Json;
using Pellenex.Integrations.Platform;

namespace Pellenex.Integrations.Yemeksepeti.Orders;

/// <summary>
/// Yemeksepeti (Delivery Hero) order → <see cref="PlatformOrder"/>. Known-field extraction over a
/// schemaless body, whitespace-trimmed: ints and tokens are strings though some arrive as JSON
/// numbers; dates arrive ISO-8601 UTC ("Z"). The price object goes in <c>RawJson</c> with NUL
/// stripped. Completely malformed payloads are <c>null</c>; valid-but-edge-shaped ones degrade
/// field-by-field to "" / 0 / false.
/// </summary>
public static class DeliveryHeroOrderParser
{
    /// <summary>
    /// The result is null only when the root is not an object, the token is missing or blank, or
    /// "products" is not an array. Any other missing field falls back to a default.
    /// </summary>
    public static PlatformOrder? TryParse(string json)
    {
        try
        {
            // The elements read below belong to this document, so every value, including the
            // price's raw text, is pulled out before it is disposed at the end of the try block.
            using var doc = JsonDocument.Parse(json);
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object)
                return null;

            // A numeric token is kept as its raw JSON text, so 12345 and "12345" give the same
            // value.
            var token = Str(o, "token");
            if (string.IsNullOrWhiteSpace(token) || !o.TryGetProperty("products", out var products) || products.ValueKind != JsonValueKind.Array)
                return null;

            // OwnDelivery when the restaurant runs its own delivery — detectable by a rider assigned
            // in the delivery section (the restaurant can't otherwise know at webhook time).
            var deliveryElem = Obj(o, "delivery");
            // Any expeditionType other than "delivery", including a missing one, counts as Pickup.
            var orderType = Str(o, "expeditionType") == "delivery"
                ? deliveryElem != null && !string.IsNullOrWhiteSpace(Str(deliveryElem.Value, "riderPickupTime"))
                    ? "OwnDelivery"
                    : "VendorDelivery"
                : "Pickup";

            var lines = new List<PlatformOrderLine>();
            foreach (var p in products.EnumerateArray())
            {
                // Non-object entries are skipped, so the line count can be lower than the array
                // length.
                if (p.ValueKind != JsonValueKind.Object)
                    continue;
                // A missing, unparseable, zero or negative quantity becomes 1. For example, "0" or
                // -2 both give 1.
                var quantity = Dec(p, "quantity") ?? 1m;
                if (quantity <= 0)
                    quantity = 1m;

                var toppings = new List<string>();
                if (p.TryGetProperty("selectedToppings", out var tops) && tops.ValueKind == JsonValueKind.Array)
                foreach (var t in tops.EnumerateArray())
                {
                    // Toppings whose name is null or empty are dropped. The line is still kept.
                    var n = Str(t, "name");
                    if (n is { Length: > 0 })
                        toppings.Add(n);
                }

                // A line with no name is labelled "Ürün", and a missing paidPrice gives 0. A blank
                // remoteCode or comment becomes null.
                lines.Add(new PlatformOrderLine(
                    Str(p, "name") ?? "Ürün",
                    quantity,
                    Dec(p, "paidPrice") ?? 0m,
                    Blank(Str(p, "remoteCode")),
                    Blank(Str(p, "comment")),
                    toppings));
            }

            // Customer name: first + last, blank parts skipped.
            var customer = Obj(o, "customer");
            // When both parts are blank the result is "", which later becomes a null CustomerName.
            var customerName = (customer == null
                    ? ""
                    : string.Join(' ', new[] { Str(customer.Value, "firstName"), Str(customer.Value, "lastName") }
                    .Where(s => !string.IsNullOrWhiteSpace(s))))
                .Trim();

            // Payment: "paid" only when the payment object is present and its status says so.
            var payment = Obj(o, "payment");
            var paymentStatus = payment != null && Str(payment.Value, "status") == "paid" ? "paid" : "pending";

            return new PlatformOrder(
                Token: token,
                Code: Blank(Str(o, "code")),
                ShortCode: Blank(Str(o, "shortCode")),
                OrderType: orderType,
                IsTest: Bool(o, "test"),
                IsPreOrder: Bool(o, "preOrder"),
                PaymentStatus: paymentStatus,
                PaymentType: payment == null ? null : Blank(Str(payment.Value, "type")),
                CustomerName: customerName.Length == 0 ? null : customerName,
                CustomerPhone: customer != null ? Blank(Str(customer.Value, "mobilePhone")) : null,
                Address: deliveryElem != null
                    && Obj(deliveryElem.Value, "address") is { } addr
                        ? FormatAddress(addr)
                        : null,
                CustomerComment: Obj(o, "comments") is { } cmts ? Blank(Str(cmts, "customerComment")) : null,
                ExpiryUtc: Date(o, "expiryDate"),
                Lines: lines,
                PriceJson: o.TryGetProperty("price", out var price) && price.ValueKind == JsonValueKind.Object
                    ? PlatformText.StripNul(price.GetRawText())
                    : "{}");
        }
        // Malformed JSON → a clean null.
        catch (JsonException)
        {
            // Only JsonException maps to null. Any other exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// The doc's address objects vary per deployment (country examples carry different keys), so
    /// unknown area shapes degrade to the raw string values joined — never a broken checkout print.
    /// </summary>
    private static string? FormatAddress(JsonElement a)
    {
        // Keys are joined in this fixed order. For example, street "Atatürk Cd", number "5" and
        // city "İzmir" give "Atatürk Cd 5 İzmir".
        var known = new[] { "street", "number", "building", "floor", "flatNumber", "district", "postcode", "city" }
            .Select(k => Str(a, k))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        // The fallback uses only string-valued properties, in document order. Numbers and nested
        // objects are ignored.
        if (known.Count == 0)
            known = a.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.String)
                .Select(p => p.Value.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList()!;
        return known.Count == 0 ? null : string.Join(' ', known);
    }
    /// <summary>
    /// Values are trimmed, and whitespace-only values become null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A property that is null, a string or an array counts as absent, the same as a missing one.
    /// </summary>
    private static JsonElement? Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object ? p : null;

    /// <summary>Strings and ints both (the doc types vary); blank → null via the caller's own check.</summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind switch
            {
                JsonValueKind.String => PlatformText.Clean(p.GetString()),
                JsonValueKind.Number => p.GetRawText(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Only a literal JSON true counts. "true" as a string, or 1, gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A number too large for decimal is not a string either, so it gives null. Strings are parsed
    /// with the invariant culture, so "12.50" gives 12.50.
    /// </summary>
    private static decimal? Dec(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var p))
            return null;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
            return d;
        // Strings too — the doc types prices loosely.
        return p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>"2020-06-19T09:34:58Z" → UTC; unparseable/null → null.</summary>
    private static DateTime? Date(JsonElement e, string name) =>
        DateTime.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;
}
