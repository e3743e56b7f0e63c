using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Bir adisyona iskonto (puan, kampanya veya elle indirim) uygulanmışsa aynı
/// adisyona ikincisi eklenemez.
/// Önce mevcut iskonto kaldırılmalı, sonra yenisi uygulanmalı.
/// </summary>
public static class SaleDiscountGuard
{
    public const string LockedMessage =
        "Adisyonda iskonto (puan, kampanya veya elle indirim) var; önce iskontoyu kaldırın, sonra tekrar uygulayın.";

    /// <summary>
    /// A discount of any kind (points, campaign or manual) blocks another. Without a repository no
    /// check is made.
    /// </summary>
    public static async Task<Error?> EnsureNoneAsync(ISaleDiscountRepository discounts,
        Guid saleId, CancellationToken ct)
    {
        // Repository verilmezse kontrol atlanır.
        if (discounts is null)
        {
            return null;
        }

        var existing = await discounts.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
        return existing.Count == 0 ? null : Error.Conflict(LockedMessage);
    }
}
