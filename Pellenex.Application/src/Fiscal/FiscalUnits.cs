using System.Globalization;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Fiziksel ÖKC sayısal birimleri: tutarlar kuruş, miktarlar bin (milli),
/// vergi oranları baz puan (0,18 → 1800).
/// </summary>
public static class FiscalUnits
{
    /// <summary>TL tutarı → kuruş (sıfırdan uzağa yuvarlama).</summary>
    public static long ToKurus(decimal amountTl) => (long)decimal.Round(amountTl * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Kuruş → TL.</summary>
    public static decimal FromKurus(long kurus) => kurus / 100m;

    /// <summary>Miktar → bin (milli).</summary>
    public static long ToQuantityMilli(decimal quantity)
        => (long)decimal.Round(quantity * 1000m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Miktar en çok üç ondalık basamaklı mı.</summary>
    public static bool IsExactMilli(decimal quantity) => quantity * 1000m == decimal.Truncate(quantity * 1000m);

    /// <summary>
    /// Vergi oranı (0..1 kesir) → baz puan (0,18 → 1800). Tam baz puana denk gelmeyen ya da
    /// 0..10000 dışındaki oran için null.
    /// </summary>
    public static int? ToRateBp(decimal rate)
    {
        // Example: 0.18 gives 1800 and 0.185 gives 1850; 0.18505 gives 1850.5 and is rejected
        // below.
        var basis = rate * 10000m;
        // Fractional basis points are rejected, not rounded; 10000 is a rate of 1, which is 100%.
        if (basis != decimal.Truncate(basis) || basis < 0 || basis > 10000)
        {
            // Null means the rate cannot be expressed as whole basis points.
            return null;
        }

        // The range check keeps this cast within int, and basis is already whole, so nothing is
        // truncated.
        return (int)basis;
    }

    /// <summary>Baz puan → TR formatlı oran metni ("%18").</summary>
    public static string FormatRate(int rateBp)
        => "%" + (rateBp / 100m).ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>Kuruş → TR formatlı tutar ("1.234,56").</summary>
    public static string FormatKurus(long kurus)
        => (kurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>Satır tutarı = birim × miktar, tam kuruşa yuvarlanmış.</summary>
    public static long LineAmountKurus(long unitPriceKurus, long quantityMilli)
        => (long)decimal.Round((decimal)unitPriceKurus * quantityMilli / 1000m, 0, MidpointRounding.AwayFromZero);
}
