/*
 * Record holding a checkout plan and an optional price list, tagged with a format version.
 */
using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>Tamamlama'da yeniden kullanılacak sepet+plan snapshot'ı.</summary>
public sealed record FiscalCheckoutSnapshot(
    int Version,
    CheckoutPlan Plan,
    Guid? PriceListId)
{
    public const int CurrentVersion = 1;
}
