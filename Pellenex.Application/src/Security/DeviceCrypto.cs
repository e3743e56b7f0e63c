/*
 * Generates device pairing codes and random secrets, and stores secrets as salted SHA-256 hashes
 * that Verify later checks. Hash and Verify share one format: base64url of a 16-byte salt followed
 * by the 32-byte digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Application.Security;

public static class DeviceCrypto
{
    /// <summary>
    /// The number is zero-padded to eight digits, so 42 becomes "00000042".
    /// </summary>
    public static string CreatePairingCode() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8", System.Globalization.CultureInfo.InvariantCulture);

    public static string CreateSecret()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 bytes encode to 43 base64url characters once the padding is trimmed.
        return Base64UrlEncode(bytes);
    }

    public static string Hash(string value)
    {
        Span<byte> salt = stackalloc byte[16];
        RandomNumberGenerator.Fill(salt);
        var digest = Digest(salt, value);
        return Encode(salt, digest);
    }

    public static bool Verify(string value, string encoded)
    {
        if (value is null)
        {
            return false;
        }
        try
        {
            var decoded = Base64UrlDecode(encoded);
            // 16 salt bytes plus 32 digest bytes make 48. Any other length returns false, and so
            // does text that is not valid base64.
            if (decoded.Length != 48)
            {
                return false;
            }
            var recalculated = Digest(decoded.AsSpan(0, 16), value);
            // Takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(recalculated, decoded.AsSpan(16, 32));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Digest(ReadOnlySpan<byte> salt, string value)
    {
        var payload = Encoding.UTF8.GetBytes(value);
        var buffer = new byte[salt.Length + payload.Length];
        salt.CopyTo(buffer);
        payload.CopyTo(buffer, salt.Length);
        return SHA256.HashData(buffer);
    }

    private static string Encode(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> digest)
    {
        var buffer = new byte[salt.Length + digest.Length];
        salt.CopyTo(buffer);
        digest.CopyTo(buffer.AsSpan(salt.Length));
        return Base64UrlEncode(buffer);
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var normal = value.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding trimmed on encode: a 43-character string gets one '=', and a
        // 64-character string gets none.
        normal += new string('=', (4 - normal.Length % 4) % 4);
        return Convert.FromBase64String(normal);
    }
}
