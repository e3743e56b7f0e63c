namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Bir satırın KDV-tutarlı toplamları (sunucu tarafı tek hesap noktası).
/// </summary>
/// <param name="Net">Net tutar (KDV hariç), 2 ondalık.</param>
/// <param name="Tax">KDV tutarı, 2 ondalık.</param>
/// <param name="Discount">Satır indirimi, 2 ondalık.</param>
/// <param name="EffectiveUnitCost">KDV hariç efektif birim maliyet (4 ondalık).</param>
public readonly record struct PurchaseLineAmounts(
    decimal Net,
    decimal Tax,
    decimal Discount,
    decimal EffectiveUnitCost);

/// <summary>
/// Alış satır toplamı hesabı — KDV'li faturada KDV ayrıştırma dahil.
/// </summary>
public static class PurchaseLineCalculator
{
    /// <summary>
    /// Tek satırın tutarlarını hesaplar. <paramref name="taxRate"/> oran olarak verilir (0.10).
    /// <list type="bullet">
    ///   <item>satır brüt = qty*unit_cost, 2 ondalık</item>
    ///   <item>indirim tutar olarak düşülür ve brütü geçemez (net asla &lt; 0 olmaz)</item>
    ///   <item>KDV dahil ise: net = round(base/(1+oran)); vat = base-net</item>
    ///   <item>KDV hariç ise: vat = round(base*oran); net = base</item>
    ///   <item>EffectiveUnitCost = indirim birime dağıtılmış, KDV hariç birim maliyet (4 ondalık)</item>
    /// </list>
    /// </summary>
    public static PurchaseLineAmounts Compute(
        decimal quantity, decimal unitCost, decimal taxRate, decimal discount, bool taxInclusive)
    {
        // A negative rate or discount is treated as zero rather than rejected.
        if (taxRate < 0)
        {
            taxRate = 0;
        }

        if (discount < 0)
        {
            discount = 0;
        }

        // Brüt tutar: qty * unit_cost, 2 ondalık.
        var gross = Round(quantity * unitCost);

        // İndirim hiçbir zaman brütü geçmez (net negatif olmaz).
        var discountApplied = Round(discount);
        // Example: quantity 3 at 10.00 with a discount of 40 gives a gross of 30.00, the discount
        // is capped at 30.00, and the base is 0.
        if (discountApplied > gross)
        {
            discountApplied = gross;
        }

        var base_ = gross - discountApplied;

        decimal net, vat;
        if (taxInclusive)
        {
            // KDV dahil: net + vat = base. Önce net; vat = base - net (2 ondalık tutarlı toplam).
            net = Round(base_ / (1m + taxRate));
            vat = base_ - net;
        }
        else
        {
            net = base_;
            // Here VAT is rounded on its own and added on top; the net is the whole base.
            vat = Round(base_ * taxRate);
        }

        // Birim maliyet = birim fiyattan miktara bölünmüş indirim düşülür; negatif olamaz.
        var unitPerMicro = quantity > 0
            ? unitCost - discountApplied / quantity
            : 0m;
        // A quantity of zero or less gives a unit cost of 0. Example: quantity 4 at 12.50 with a
        // discount of 10 gives 12.50 - 2.50 = 10.00.
        if (unitPerMicro < 0)
        {
            unitPerMicro = 0;
        }

        // This uses the unrounded unit cost, so it can differ slightly from net divided by
        // quantity. Example: 10.00 tax-inclusive at 0.10 gives 9.0909.
        var effectiveUnitCost = Round4(taxInclusive
            ? unitPerMicro / (1m + taxRate)
            : unitPerMicro);

        return new PurchaseLineAmounts(net, vat, discountApplied, effectiveUnitCost);
    }

    /// <summary>2-ondalık yuvarlama (yarım yukarı).</summary>
    private static decimal Round(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>4-ondalık yuvarlama (birim maliyet).</summary>
    private static decimal Round4(decimal value) =>
        decimal.Round(value, 4, MidpointRounding.AwayFromZero);
}
