using System;
using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// Her platform için tutarlı, deterministik Guid üretir.
/// Tüm platform connector'ları aynı platform-kodu namespace'ini kullanır.
/// </summary>
public static class PlatformIds
{
    /// <param name="platform">Platform kodu: "gittigidiyor", "hepsiburada", "trendyol" vb.</param>
    /// <param name="purpose">Bu Guid'in amacı: "sales", "channel", "owner" vb.</param>
    /// <param name="token">
    /// Platform'un sağladığı değerlerden oluşan, bu değer tekilse sırayla aynı Guid'i
    /// üreten token. Örn: GG → "{accountKey}:{username}", Trendyol → "{supplierId}"
    /// </param>
    public static Guid Deterministic(string platform, string purpose, string token)
    {
        // SHA-256 yields 32 bytes and only the first 16 form the Guid. The same inputs always give
        // the same Guid, and case matters, so "Trendyol" and "trendyol" differ.
        return new Guid(SHA256.HashData(
            Encoding.UTF8.GetBytes($"pellenex.{platform}:{purpose}:{token}")).AsSpan(0, 16));
    }
}
