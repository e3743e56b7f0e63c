/*
 * Strips card data from a FiscalResult before it is stored or returned. Sanitize clears the masked
 * PAN on each payment and passes RawJson through SanitizeRawJson, which parses it and walks the
 * tree recursively with Clean. A non-null value under a key matching SensitiveKey is replaced
 * whole by Redacted. Other values are descended into, and leaf strings or integers carrying a 13
 * to 19 digit run are redacted.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Removes card PAN/track/PIN/crypto data from an ÖKC result before it is stored
/// or returned.
/// </summary>
public static class FiscalResultSanitizer
{
    public const string Redacted = "***";

    /// <summary>
    /// The pattern matches anywhere inside a key, ignoring case; for example, TrackData matches
    /// through "track" and ExpiryDate through "expir".
    /// </summary>
    private static readonly Regex SensitiveKey = new(
        "pan|card.?(no|num)|track|pin|cvv|cvc|expir|exp.?date|valid.?thru|chip|emv|krip|crypt",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A 13-19 digit run (optionally space/dash grouped): catches a bare PAN echoed
    // under any key. Applied to both string values and numeric ones (a JSON number
    // has no characters for the string regex to match).
    private static readonly Regex DigitRun = new(
        "(?<!\\d)\\d(?:[ -]?\\d){12,18}(?!\\d)",
        RegexOptions.CultureInvariant);

    public static FiscalResult Sanitize(FiscalResult result)
    {
        // A null Payments list comes out as an empty list rather than null.
        var payments = (result.Payments ?? Array.Empty<FiscalPaymentResult>())
            .Select(p => p with { CardMaskedPan = null })
            .ToList();
        return result with { Payments = payments, RawJson = SanitizeRawJson(result.RawJson) };
    }

    public static string? SanitizeRawJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        try
        {
            var node = JsonNode.Parse(raw);
            // Clean returns null only for a null node, so raw JSON that is literally null
            // sanitizes to null.
            return Clean(node)?.ToJsonString();
        }
        catch (JsonException)
        {
            return null; // unparseable device echo: never persist unredacted bytes
        }
    }

    private static JsonNode? Clean(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied to a list first because the loop assigns to obj while
                // iterating.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    var child = obj[key];
                    // Explicit JSON nulls under sensitive keys are left as null rather than turned
                    // into the redaction marker.
                    if (SensitiveKey.IsMatch(key) && child != null)
                    {
                        obj[key] = Redacted;
                        continue;
                    }

                    var cleaned = Clean(child);
                    // Objects and arrays are cleaned in place and come back as the same instance,
                    // so only a replaced leaf needs reassigning.
                    if (!ReferenceEquals(cleaned, child))
                    {
                        obj[key] = cleaned;
                    }
                }

                return obj;

            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    var child = arr[i];
                    var cleaned = Clean(child);
                    if (!ReferenceEquals(cleaned, child))
                    {
                        arr[i] = cleaned;
                    }
                }

                return arr;

            case JsonValue val:
                if (val.TryGetValue<string>(out var text) && DigitRun.IsMatch(text))
                {
                    // Only the digit run is replaced. For example, "kart 1234 5678 9012 3456 ok"
                    // becomes "kart *** ok".
                    return DigitRun.Replace(text, Redacted);
                }

                if (val.TryGetValue<long>(out var number))
                {
                    // The digit count is the length of the decimal text, so 1234567890123 (13
                    // characters) is redacted. Non-integer numbers fail the long conversion and
                    // are kept.
                    var digits = number.ToString().Length;
                    if (digits is >= 13 and <= 19)
                    {
                        return Redacted;
                    }
                }

                return val;
        }

        return node;
    }
}
