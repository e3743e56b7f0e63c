using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// QR menü anahtarları: 32 rastgele baytın base64url yazımı (43 karakter). Veritabanında yalnız
/// SHA-256 özeti (büyük harf hex) saklanır.
/// </summary>
public static class QrMenuTokenCodec
{
    public const int Length = 43;

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Biçim ön elemesi: 43 karakter, yalnız harf, rakam, '-' ve '_'.</summary>
    public static bool IsWellFormed(string? token) =>
        token is { Length: Length } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

/// <summary>Yönetim listesindeki QR menü anahtarı (anahtarın kendisi yok).</summary>
public sealed record QrMenuTokenRow(Guid Id, string? Label, Guid? TableId, DateTime CreatedAtUtc, DateTime? RevokedAtUtc, bool IsActive);

/// <summary>Yeni anahtar: Token yalnız bu yanıtta görünür.</summary>
public sealed record CreatedQrMenuToken(Guid Id, string? Label, Guid? TableId, DateTime CreatedAtUtc, string Token);
