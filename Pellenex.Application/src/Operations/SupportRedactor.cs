using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Pellenex.Application.Operations;

/// <summary>
/// Destek ile paylaşılan metin ve JSON çıktılarındaki sırları ve kişisel verileri maskeler.
/// </summary>
public static partial class SupportRedactor
{
    /// <summary>
    /// Maskelenen değerin yerine yazılan yer tutucu.
    /// </summary>
    public const string Mask = "***";

    /// <summary>
    /// Normalleştirilmiş (alt çizgi ve tire çıkarılmış, küçük harfli) anahtar adıyla tam eşleşen hassas adlar.
    /// </summary>
    public static readonly IReadOnlySet<string> SensitiveKeyNames = new HashSet<string>(StringComparer.Ordinal)
    {
        "branchkey",
        "apikey",
        "incomingapikey",
        "signingkey",
        "licensekey",
        "privatekey",
        "adminpin"
    };

    /// <summary>
    /// Bearer belirteç değerleri (<c>"Bearer &lt;belirteç&gt;"</c>).
    /// </summary>
    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9\-._~+/]{16,}=*", RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();

    /// <summary>
    /// JWT biçimli ham belirteçler (<c>eyJ...</c>, nokta ayrılı üç parça, base64url).
    /// </summary>
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]*",
        RegexOptions.CultureInvariant)]
    private static partial Regex JwtPattern();

    /// <summary>
    /// Gizli bir alanın anahtarı ve değeri; değer çift tırnaklı, tek tırnaklı veya tırnaksız olabilir.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?<key>""?[A-Za-z0-9_\-]*(?:password|passwd|pwd|parola|sifre|şifre|secret|token|api[-_]?key|signing[-_]?key|license[-_]?key|private[-_]?key|branch[-_]?key|pin[-_]?hash|pin)""?\s*[:=]\s*)(?<val>""[^""]*""|'[^']*'|[^\s,;&}\]]+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretFieldPattern();

    /// <summary>
    /// E-posta adresleri.
    /// </summary>
    [GeneratedRegex(@"(?i)[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();

    /// <summary>
    /// Türkiye biçimli telefon numaraları (isteğe bağlı <c>+90</c>/<c>0090</c>/<c>90</c> öneki); önünde kelime
    /// karakteri, nokta veya tire, ardında kelime karakteri, nokta+rakam veya tire+kelime karakteri olamaz.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.\-])(?:(?:\+|00)?90[\s\-]?)?\(?0?[2-5]\d{2}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}(?!\w|\.\d|-\w)",
        RegexOptions.CultureInvariant)]
    private static partial Regex PhonePattern();

    /// <summary>
    /// Dört oktetli IPv4 adayları: önünde rakam veya nokta, ardında rakam olamaz.
    /// Oktet aralığı <see cref="IsIpv4"/> ile denetlenir.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?<a>\d{1,3})\.(?<b>\d{1,3})\.(?<c>\d{1,3})\.(?<d>\d{1,3})(?![\d])",
        RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Pattern();

    /// <summary>
    /// Metindeki bearer/JWT belirteçlerini, gizli alan değerlerini, e-postaları, geçerli IPv4 adreslerinin
    /// son oktetini ve telefon numaralarını maskeler.
    /// </summary>
    public static string RedactText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // A null input returns an empty string, never null.
            return text ?? string.Empty;
        }

        var result = BearerPattern().Replace(text, "Bearer ***");
        result = JwtPattern().Replace(result, Mask);
        // Secret fields are masked before the email, IPv4 and phone passes, so a whole value is
        // replaced even when it holds an address or number. Quotes are kept, so "pwd":"x1" becomes
        // "pwd":"***".
        result = SecretFieldPattern().Replace(result,
            m =>
            {
                var val = m.Groups["val"].Value;
                var mask = val.Length > 0 && (val[0] == '"' || val[0] == '\'')
                    ? $"{val[0]}{Mask}{val[0]}"
                    : Mask;
                return m.Groups["key"].Value + mask;
            });
        result = EmailPattern().Replace(result, "***@***");
        result = Ipv4Pattern().Replace(result,
            m => IsIpv4(m)
                ? $"{m.Groups["a"].Value}.{m.Groups["b"].Value}.{m.Groups["c"].Value}.{Mask}"
                : m.Value);
        result = PhonePattern().Replace(result, Mask);

        return result;
    }

    /// <summary>
    /// <see cref="RedactText"/>'i metnin her satırına ayrı ayrı uygular.
    /// </summary>
    public static string RedactLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Each line is redacted alone, so patterns that accept whitespace, such as the phone
        // number separators, cannot match across a line break. A trailing '\r' stays on its line
        // and is restored by the join.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = RedactText(lines[i]);
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Bir JSON anahtar adı gizli mi: normalleştirilmiş ad <see cref="SensitiveKeyNames"/> içinde olmalı veya
    /// gizli bir alt dize (password, secret, token, apikey, ...) içermeli ya da <c>pin</c> ile bitmeli.
    /// </summary>
    public static bool IsSensitiveKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Underscores and hyphens are removed before comparing, so "Api-Key", "api_key" and
        // "APIKEY" all become "apikey".
        var normalized = key.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

        if (SensitiveKeyNames.Contains(normalized))
        {
            return true;
        }

        // The pin check uses EndsWith, so "user_pin" and "adminPin" match. A key with pin inside
        // but not at the end, like "pinned", does not.
        return normalized.Contains("password", StringComparison.Ordinal) ||
               normalized.Contains("passwd", StringComparison.Ordinal) ||
               normalized == "pwd" ||
               normalized.Contains("parola", StringComparison.Ordinal) ||
               normalized.Contains("secret", StringComparison.Ordinal) ||
               normalized.Contains("signingkey", StringComparison.Ordinal) ||
               normalized.Contains("apikey", StringComparison.Ordinal) ||
               normalized.Contains("branchkey", StringComparison.Ordinal) ||
               normalized.Contains("licensekey", StringComparison.Ordinal) ||
               normalized.Contains("privatekey", StringComparison.Ordinal) ||
               normalized.Contains("token", StringComparison.Ordinal) ||
               normalized.EndsWith("pin", StringComparison.Ordinal) ||
               normalized.Contains("pinhash", StringComparison.Ordinal);
    }

    /// <summary>
    /// Bir JSON belgesinde gizli anahtarlara ait, en az 6 karakter uzunluğundaki dize değerlerini toplar.
    /// Ayrıştırılamayan metin için boş liste döner.
    /// </summary>
    public static IReadOnlyList<string> CollectSecretValues(string json)
    {
        var secrets = new List<string>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return secrets;
        }

        try
        {
            // Comments and trailing commas are accepted. Any JsonException is swallowed below, so
            // malformed input yields an empty list.
            JsonNode? root = JsonNode.Parse(json,
                documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });
            if (root is not null)
            {
                Collect(root, secrets);
            }
        }
        catch (JsonException)
        {
        }

        return secrets;
    }

    /// <summary>
    /// Verilen gizli değerlerin metindeki birebir geçişlerini, uzundan kısaya doğru maskeler.
    /// </summary>
    public static string ScrubLiterals(string text, IEnumerable<string> secrets)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var result = text;
        // Longest first, so a secret that contains a shorter one is masked whole. With "abcdef123"
        // and "abcdef", doing the shorter first would leave "***123", and the longer would then no
        // longer match.
        foreach (var secret in secrets.Where(x => !string.IsNullOrEmpty(x))
                     .OrderByDescending(x => x.Length))
        {
            result = result.Replace(secret, Mask, StringComparison.Ordinal);
        }

        return result;
    }

    /// <summary>
    /// Bir bağlantı dizesindeki gizli alanların (<c>Password=...</c> gibi) değerlerini, tırnaklar dahil maskeler;
    /// diğer alanlar olduğu gibi kalır.
    /// </summary>
    public static string RedactConnectionString(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        return SecretFieldPattern().Replace(value, m => m.Groups["key"].Value + Mask);
    }

    /// <summary>
    /// Bir JSON belgesinde gizli anahtarların değerlerini maskeler, diğer dize değerlerine
    /// <see cref="RedactConnectionString"/> ve <see cref="RedactText"/> uygular ve sonucu girintili yazar.
    /// Ayrıştırılamayan metin satır satır bastırılır.
    /// </summary>
    public static string RedactJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return json ?? string.Empty;
        }

        JsonNode? document;
        try
        {
            document = JsonNode.Parse(json,
                documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });
        }
        catch (JsonException)
        {
            // Text that is not JSON still goes through line-wise text redaction instead of being
            // returned as is.
            return RedactLines(json);
        }

        if (document is null)
        {
            // The literal "null" parses to a null node and is handled the same way.
            return RedactLines(json);
        }

        RedactNode(document);
        // The output is re-serialized with indentation, so the input's layout and its skipped
        // comments do not survive.
        return document.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // Türkçe karakterler \uXXXX kaçışına çevrilmeden okunur kalır.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    private static void RedactNode(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied first because assigning obj[key] while enumerating the object
                // would change the collection being iterated.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var child = obj[key];
                    if (IsSensitiveKey(key))
                    {
                        // Every value of a sensitive key is masked except an empty string.
                        // Numbers, booleans, objects and arrays are replaced by "***" whole, an
                        // empty string stays as is, and a JSON null is left null.
                        if (child is not JsonValue v || v.TryGetValue(out string? sv) is false ||
                            !string.IsNullOrEmpty(sv))
                        {
                            if (child is not null)
                            {
                                obj[key] = Mask;
                            }
                        }

                        continue;
                    }

                    if (child is JsonValue cv && cv.TryGetValue(out string? text))
                    {
                        // The connection-string pass runs first and masks secret values together
                        // with their quotes, so RedactText sees only the mask for those fields.
                        obj[key] = RedactText(RedactConnectionString(text));
                    }
                    else if (child is not null)
                    {
                        RedactNode(child);
                    }
                }

                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    var item = array[i];
                    if (item is JsonValue iv && iv.TryGetValue(out string? text))
                    {
                        array[i] = RedactText(RedactConnectionString(text));
                    }
                    else if (item is not null)
                    {
                        RedactNode(item);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Eşleşmenin dört oktetinin her birinin 0-255 aralığında olduğunu denetler.
    /// </summary>
    private static bool IsIpv4(Match m) => new[] { "a", "b", "c", "d" }
        .All(g => int.TryParse(m.Groups[g].Value, out var oct) && oct is >= 0 and <= 255);

    private static void Collect(JsonNode node, List<string> into)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var entry in obj)
                {
                    var key = entry.Key;
                    var child = entry.Value;
                    if (child is null)
                    {
                        continue;
                    }

                    if (IsSensitiveKey(key))
                    {
                        // Values shorter than 6 characters are skipped, since ScrubLiterals
                        // replaces every ordinal occurrence and short values would mask unrelated
                        // text. Values under a sensitive key are not searched further.
                        if (child is JsonValue cv && cv.TryGetValue(out string? str) && str.Length >= 6)
                        {
                            into.Add(str);
                        }
                    }
                    else
                    {
                        Collect(child, into);
                    }
                }

                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    if (item is not null)
                    {
                        Collect(item, into);
                    }
                }

                break;
        }
    }
}
