using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pellenex.Application.Services.Idempotency;

/// <summary>
/// Canonical fingerprint of a command payload for the idempotency result store.
///
/// Two payloads that serialize equally always hash the same; this is what makes idempotent replay safe.
/// </summary>
/// <remarks>
/// Compact JSON (web defaults, camelCase) + SHA-256, rendered as lower-case hex.
/// </remarks>
public static class IdempotencyHasher
{
    /// <summary>
    /// Every stored fingerprint depends on these options. Changing naming, casing or formatting
    /// changes the hash of an identical payload.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    public static string Compute(object payload)
    {
        var json = JsonSerializer.Serialize(payload, Options);
        var data = Encoding.UTF8.GetBytes(json);
        // SHA-256 gives 32 bytes, so the result is always 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
