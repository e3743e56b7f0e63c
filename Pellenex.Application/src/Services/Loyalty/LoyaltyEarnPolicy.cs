using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Sadakat kazanç tabanı: kazanç, kalem tabanı ile gerçek parayla
/// yapılan ödemelerin küçüğünden hesaplanır; silinmiş ödemeler ve tanımlı bir ödeme yöntemine
/// bağlı ödemeler kazanç dayanağına girmez.
/// </summary>
public static class LoyaltyEarnPolicy
{
    /// <summary>Kazanca esas fiili ödemeler — silinmiş ve ödeme yöntemi tanımına bağlı ödemeler hariç; yalnız nakit ve kredi kartı.</summary>
    public static bool Earns(Payment payment) =>
        !payment.IsDeleted
        && payment.PaymentMethodId is null
        && payment.Method is PaymentMethod.Cash or PaymentMethod.Card;

    /// <summary>Gerçek parayla ödenen kısım, sıfırın altına inmez.</summary>
    public static decimal EligiblePaid(IEnumerable<Payment> payments) =>
        Math.Max(0m, payments.Where(Earns).Sum(p => p.Amount));

    /// <summary>
    /// Kalem tabanı (sıfırın altına inmez) ile gerçek ödemenin küçüğü, kuruş‑aşağı.
    /// </summary>
    public static decimal EarnBase(decimal itemsBase, IEnumerable<Payment> payments) =>
        LoyaltyMath.FloorKurus(Math.Min(Math.Max(0m, itemsBase), EligiblePaid(payments)));
}
