/*
 * Checks a signed update token and turns it into an UpdateManifest only when every rule passes.
 * The token is two base64url parts joined by a dot: the JSON payload and a 64-byte Ed25519
 * signature over the raw payload bytes. The signature is checked before any JSON is read. The
 * payload must then carry version 1, the product name, a valid expiry, a bounded size, a SHA-256
 * hex digest and a file name matching a version newer than the installed one. Every rejection,
 * including thrown exceptions, comes back as null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Pellenex.Infrastructure.Updates;

/// <summary>Ed25519 imzalı güncelleme bildirimi: v, product, expires, version, file, size, sha256, notes, date.</summary>
public sealed record UpdateManifest(string Version, string File, long Size, string Sha256, IReadOnlyList<string> Notes, string Date);

public static class UpdateManifestVerifier
{
    public const string Product = "pellenex";
    /// <summary>
    /// 1 GiB (2^30 bytes); Verify rejects a size that is zero, negative or above this.
    /// </summary>
    public const long MaxSize = 1_073_741_824L;

    /// <summary>Yayım imzalarını doğrulayan açık anahtar.</summary>
    public const string DefaultPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n"
        + "MCowBQYDK2VwAyEAvYrYWX76gXMGeuKHqEpemny1wgc1/xPE4TpgAltCPFc=\n"
        + "-----END PUBLIC KEY-----";

    /// <summary>
    /// Bu tarihten itibaren expires ZORUNLU: aksi hâlde imzalı ama eski bir yayım
    /// sonsuza kadar tekrar oynatılabiliyordu.
    /// </summary>
    public static readonly DateTimeOffset LegacyNoExpiryCutoff = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Drops blank lines and the dash-delimited header and footer, joins the remaining base64 and
    /// decodes it as a SubjectPublicKeyInfo; the cast throws if the key is not Ed25519.
    /// </summary>
    public static Ed25519PublicKeyParameters ParsePublicKey(string pem)
    {
        var base64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)));
        return (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// Allows exactly three numeric parts; Verify also requires those parts to equal the manifest
    /// version text.
    /// </summary>
    private static readonly Regex FileName = new(@"^Pellenex-Kurulum-\d+\.\d+\.\d+\.exe$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Sha = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    private static readonly Regex VersionText = new(@"^\d+\.\d+\.\d+$", RegexOptions.Compiled);

    public static bool IsSafeFileName(string? file) => file is not null && FileName.IsMatch(file);

    /// <summary>Yalnız tam MAJOR.MINOR.PATCH kabul edilir.</summary>
    public static Version? ParseVersion(string? text) =>
        text is not null && VersionText.IsMatch(text) && Version.TryParse(text, out var version) ? version : null;

    public static UpdateManifest? Verify(string token, Ed25519PublicKeyParameters key, string installed, DateTimeOffset? now = null)
    {
        // Callers can pass a fixed now; otherwise the current UTC time drives the expiry checks.
        var current = now ?? DateTimeOffset.UtcNow;
        try
        {
            // Empty or whitespace-only tokens and tokens over 16,384 characters are rejected
            // before any decoding.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 16 * 1024)
            {
                return null;
            }
            var parts = token.Split('.');
            if (parts.Length != 2)
            {
                return null;
            }
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            // An Ed25519 signature is exactly 64 bytes, which unpadded base64url writes as 86
            // characters.
            if (signature.Length != 64)
            {
                return null;
            }
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(payload, 0, payload.Length);
            if (!verifier.VerifySignature(signature))
            {
                return null;
            }
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // The v field must be a JSON number equal to 1; a string "1" fails the kind check.
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var version) || version != 1)
            {
                return null;
            }
            if (Str(root, "product") != Product)
            {
                return null;
            }
            // A present expires must be a string timestamp later than now, and one without an
            // offset is read as UTC; an absent expires is tolerated only before
            // LegacyNoExpiryCutoff.
            if (root.TryGetProperty("expires", out var expires))
            {
                if (expires.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(expires.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiry) || expiry <= current)
                {
                    return null;
                }
            }
            else if (current >= LegacyNoExpiryCutoff)
            {
                return null;
            }
            var ver = Str(root, "version");
            var file = Str(root, "file");
            var sha = Str(root, "sha256");
            if (!root.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out var bytes))
            {
                return null;
            }
            if (bytes <= 0 || bytes > MaxSize)
            {
                return null;
            }
            if (!IsSafeFileName(file) || sha is null || !Sha.IsMatch(sha))
            {
                return null;
            }
            var manifestVersion = ParseVersion(ver);
            var installedVersion = ParseVersion(installed);
            if (manifestVersion is null || installedVersion is null || manifestVersion <= installedVersion)
            {
                return null;
            }
            // The file name is tied to the signed version string, so version 1.2.0 must name
            // Pellenex-Kurulum-1.2.0.exe.
            if (file != "Pellenex-Kurulum-" + ver + ".exe")
            {
                return null;
            }
            var notes = new List<string>();
            if (root.TryGetProperty("notes", out var noteArray) && noteArray.ValueKind == JsonValueKind.Array)
            {
                // At most 50 entries are examined, and non-string entries still count toward that
                // limit; each kept note is cut to 500 characters.
                foreach (var n in noteArray.EnumerateArray().Take(50))
                {
                    if (n.ValueKind == JsonValueKind.String)
                    {
                        var text = n.GetString();
                        if (text is not null)
                        {
                            notes.Add(text.Length <= 500 ? text : text[..500]);
                        }
                    }
                }
            }
            // The non-null assertions hold because null ver, file and sha were rejected above; the
            // hash is lower-cased and a missing date becomes an empty string.
            return new UpdateManifest(ver!, file!, bytes, sha!.ToLowerInvariant(), notes, Str(root, "date") ?? "");
        }
        catch
        {
            // Malformed base64, invalid JSON and any other exception map to null instead of
            // propagating.
            return null;
        }
    }

    private static string? Str(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Maps the URL-safe alphabet back and re-adds padding: a 43-character part gets one '=', an
    /// 86-character part gets two, and a length divisible by 4 gets none.
    /// </summary>
    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
