/*
 * Turns a raw Mikro response body into a MikroResponse without assuming a fixed schema. The body
 * is parsed once, string-embedded JSON is opened by Unwrap, and separate depth-limited searches
 * look for an error, rows, a document number and a guid by case-insensitive key name. FindText,
 * FindBool and FindLongestString each parse the raw body again on their own and share no state
 * with Parse beyond the static lowercase key lists. An empty or non-JSON body is reported as an
 * error with no rows.
 */
using System.Text;
using System.Text.Json;

namespace Pellenex.Integrations.Mikro.Api;

/// <summary>Mikro'nun dönen JSON'unu çözer.</summary>
/// <remarks>
/// Mikro'nun REST şeması kesin bilinmiyor. Bu yüzden yapı tahmin edilmez. Gövde tamamen taranır,
/// ve Result/Data gibi paketler de olası anahtar sayılır.
/// Elde yalnızca iki şema var:
/// <list type="bullet">
///   <item>API test belgesi: başarı = <c>IsSuccess: true</c>, hata ayrıntısı başka bir anahtarda.</item>
///   <item>Firma test örneği: <c>{ "Issuccess": false, "Result": 0 }</c>.</item>
/// </list>
/// </remarks>
public static class MikroResponseParser
{
    public static MikroResponse Parse(string raw)
    {
        // A null body is stored as an empty string, so the response never carries a null raw text.
        if (raw is null) raw = "";
        if (string.IsNullOrWhiteSpace(raw))
            return new MikroResponse(true, "Mikro boş yanıt döndürdü.", NoRows, null, null, raw);

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            // JSON olmayan yanıt hata sayılır; gövdenin başı mesaja eklenir.
            return new MikroResponse(true, "Mikro yanıtı JSON değil: " + Excerpt(raw), NoRows, null, null, raw);
        }

        // Clone on the root makes every element taken from it stay valid after doc is disposed at
        // the end of this block.
        using (doc)
        {
            // If the whole body is a JSON string holding an object or array, the searches run on
            // the parsed inner value.
            JsonElement root = Unwrap(doc.RootElement.Clone());

            string? hata = FindError(root, 0);
            IReadOnlyList<IReadOnlyDictionary<string, JsonElement>>? rows = FindRows(root, 0);

            // Keys are lowercase because FindString compares them against lowercased property
            // names; a numeric value such as "EvrakNo": 15 comes back as "15".
            string? evrakNo = FindString(root, 0, "evrakno", "evrak_no", "evraksira", "evrak_sira",
                "cha_evrakno_sira", "documentno");
            string? guid = FindString(root, 0, "guid", "evrakguid", "evrak_guid", "cha_guid");

            // The response counts as failed only when FindError returns a message; the document
            // number and guid are still extracted from a failed body.
            return new MikroResponse(hata is not null, hata, rows ?? NoRows, evrakNo, guid, raw);
        }
    }

    /// <summary>
    /// Verilen anahtarlardan birine sahip ilk metin ya da sayı değerini döndürür (anahtarlar büyük/küçük
    /// harf duyarsız). Gövde JSON değilse ya da eşleşme yoksa <c>null</c>.
    /// </summary>
    public static string? FindText(string raw, params string[] keys)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Keys are lowercased here, since FindString only lowercases the property names it
            // reads.
            return FindString(Unwrap(doc.RootElement.Clone()), 0, keys.Select(k => k.ToLowerInvariant()).ToArray());
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Adında verilen parçayı içeren bir alanın mantıksal değerini arar. <c>Occurred</c>/<c>Success</c>/<c>IsSuccess</c>
    /// gibi alanlar için kullanılır.
    /// Yalnızca JSON boolean değerleri sayılır. Eşleşme yoksa <c>null</c> döner.
    /// </summary>
    public static bool? FindBool(string raw, string namePart)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Matching is by substring, so "success" finds both "IsSuccess" and "Issuccess".
            return FindBoolCore(Unwrap(doc.RootElement.Clone()), namePart.ToLowerInvariant(), 0);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// At each level the object's own properties are checked before any child is searched, so a
    /// top-level flag wins over nested ones; recursion stops beyond depth 5.
    /// </summary>
    private static bool? FindBoolCore(JsonElement e, string part, int depth)
    {
        e = Unwrap(e);
        if (depth > 5) return null;

        if (e.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in e.EnumerateObject())
                if (p.Name.ToLowerInvariant().Contains(part) && IsBool(p.Value)) return p.Value.GetBoolean();
            foreach (var p in e.EnumerateObject())
                if (FindBoolCore(p.Value, part, depth + 1) is { } val) return val;
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray())
                if (FindBoolCore(item, part, depth + 1) is { } val) return val;

        return null;
    }

    /// <summary>
    /// Gövdedeki en uzun metin değerini döndürür. Örneğin <c>ResultJson</c> gibi alanlar gömülü bir JSON
    /// metni taşıyabilir.
    /// Gövde JSON değilse metnin kendisi döner (boşluk ve tırnaklar kırpılır).
    /// </summary>
    public static string? FindLongestString(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            string? best = null;
            // The root is not unwrapped here, so a string holding embedded JSON is returned whole
            // rather than parsed.
            Walk(doc.RootElement, 0, ref best);
            return best;
        }
        catch (JsonException)
        {
            // Non-JSON text is returned with surrounding whitespace and every leading or trailing
            // quote removed, e.g. `"abc` becomes abc.
            return raw.Trim().Trim('"');
        }
    }

    /// <summary>Ham gövdeyi en çok 2048 karaktere kısaltır. Sonuç ekranında görüntülenmek içindir.</summary>
    public static string? Excerpt(string raw) => raw.Length <= 2048 ? raw : raw[..2048] + "...";

    /// <summary>Metin olarak gömülmüş JSON'u (ör. <c>{ "Result": "{...}" }</c>) açar; değilse değeri olduğu gibi döndürür.</summary>
    private static JsonElement Unwrap(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.String) return e;
        var s = e.GetString()?.Trim();
        // Only strings starting with [ or { are tried as JSON; a string such as "123" stays a
        // string.
        if (string.IsNullOrEmpty(s) || s[0] is not ('[' or '{')) return e;
        // If the inner text fails to parse, the original string element is returned.
        try { using var inner = JsonDocument.Parse(s); return inner.RootElement.Clone(); }
        catch (JsonException) { return e; }
    }

    private static bool IsBool(JsonElement v) => v.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// All key lists are lowercase because property names are lowercased before lookup; "error" is
    /// in both the flag and message lists, so its role depends on whether its value is a boolean.
    /// </summary>
    private static readonly string[] ErrorFlagKeys = ["iserror", "error", "hata", "haveerror"];
    private static readonly string[] SuccessFlagKeys = ["issuccess", "success", "basarili"];
    private static readonly string[] MessageKeys =
        ["errormessage", "errormessages", "errormsg", "message", "mesaj", "hatamesaji", "error", "detail", "title"];
    private static readonly string[] ResultKeys = ["result", "data", "sonuc", "veri", "value"];

    private static readonly IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> NoRows =
        Array.Empty<IReadOnlyDictionary<string, JsonElement>>();

    /// <summary>
    /// FindError makes three passes over one object and reaches result wrappers at depths 0 to 2.
    /// For example, { "Issuccess": false, "Result": 0 } sets the flag with no message and yields
    /// the generic text.
    /// </summary>
    private static string? FindError(JsonElement e, int depth)
    {
        if (e.ValueKind != JsonValueKind.Object || depth > 2) return null;

        bool? error = null;
        string? message = null;
        foreach (var p in e.EnumerateObject())
        {
            var k = p.Name.ToLowerInvariant();
            // A false error flag uses ??= and a true success flag does the same, so neither
            // overrides a failure already seen earlier in the object.
            if (ErrorFlagKeys.Contains(k) && IsBool(p.Value))
                if (p.Value.GetBoolean()) error = true; else error ??= false;
            else if (SuccessFlagKeys.Contains(k) && IsBool(p.Value))
                if (!p.Value.GetBoolean()) error = true; else error ??= false;

            if (MessageKeys.Contains(k) && message is null) message = Describe(p.Value);
        }
        if (error is true)
            return string.IsNullOrWhiteSpace(message) ? "Mikro hata bildirdi (ayrıntı yok)." : message;

        // Even when no flag is present, or the flags report success, a non-blank errormessage,
        // hatamesaji or error string is returned as the error, e.g. { "IsSuccess": true,
        // "ErrorMessage": "x" } gives "x".
        foreach (var p in e.EnumerateObject())
        {
            var k = p.Name.ToLowerInvariant();
            if ((k is "errormessage" or "hatamesaji" or "error")
                && p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                return p.Value.GetString();

            if (k == "errormessages" && p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() > 0)
                return Describe(p.Value);
        }

        // The last pass descends only through wrapper keys such as Result or Data, unwrapping
        // embedded JSON first.
        foreach (var p in e.EnumerateObject())
            if (ResultKeys.Contains(p.Name.ToLowerInvariant()) && FindError(Unwrap(p.Value), depth + 1) is { } down)
                return down;

        return null;
    }

    /// <summary>
    /// Arrays are joined with "; " after blanks are dropped, e.g. ["a", null, "b"] gives "a; b";
    /// numbers, booleans and objects give their raw JSON text.
    /// </summary>
    private static string? Describe(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Array => string.Join("; ", v.EnumerateArray().Select(Describe).Where(x => !string.IsNullOrWhiteSpace(x))),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => v.GetRawText(),
    };

    /// <summary>
    /// An array of objects becomes rows with case-insensitive column lookup; an empty array gives
    /// an empty, non-null list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, JsonElement>>? FindRows(JsonElement e, int depth)
    {
        e = Unwrap(e);

        if (e.ValueKind == JsonValueKind.Array)
        {
            var rows = new List<IReadOnlyDictionary<string, JsonElement>>();
            foreach (var item in e.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return null; // dizi düz (ör. [1,2,3]) — satır değil
                // Values are cloned so rows outlive the document; a row with two property names
                // differing only in case makes ToDictionary throw.
                rows.Add(item.EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase));
            }
            return rows;
        }

        // Objects are only searched below depth 4; OrderBy is stable, so non-wrapper properties
        // keep document order after the wrappers.
        if (e.ValueKind == JsonValueKind.Object && depth < 4)
        {
            // Sarmal paketler (ör. { "Result": [ ... ] }) önce denenir.
            foreach (var p in e.EnumerateObject().OrderBy(p => ResultKeys.Contains(p.Name.ToLowerInvariant()) ? 0 : 1))
            {
                var child = Unwrap(p.Value);
                if (child.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object)) continue;
                IReadOnlyList<IReadOnlyDictionary<string, JsonElement>>? nested = FindRows(child, depth + 1);
                // An empty list is accepted only from a direct array child. For { "Result": [],
                // "X": [{...}] } the empty Result wins, but an empty list found deeper inside an
                // object lets the search move to the next property.
                if (nested is not null && (nested.Count > 0 || child.ValueKind == JsonValueKind.Array))
                    return nested;
            }
        }

        return null;
    }

    private static string? FindString(JsonElement e, int depth, params string[] keys)
    {
        e = Unwrap(e);
        if (depth > 5) return null;

        if (e.ValueKind == JsonValueKind.Object)
        {
            // Own properties are checked before any child is searched; a blank string match is
            // skipped so the search goes on.
            foreach (var p in e.EnumerateObject())
                if (keys.Contains(p.Name.ToLowerInvariant())
                    && p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                {
                    var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            foreach (var p in e.EnumerateObject())
            {
                string? deep = FindString(p.Value, depth + 1, keys);
                if (deep is not null) return deep;
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray())
            {
                string? deep = FindString(item, depth + 1, keys);
                if (deep is not null) return deep;
            }

        return null;
    }

    /// <summary>Ağacı gezer ve en uzun metin değerini <paramref name="best"/> içinde tutar.</summary>
    private static void Walk(JsonElement e, int depth, ref string? best)
    {
        // Strings deeper than level 6 are never considered.
        if (depth > 6) return;
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
            {
                var s = e.GetString();
                // The comparison is strict, so among strings of equal length the first one met is
                // kept.
                if (s is not null && (best is null || s.Length > best.Length)) best = s;
                break;
            }
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject()) Walk(p.Value, depth + 1, ref best);
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray()) Walk(item, depth + 1, ref best);
                break;
        }
    }
}
