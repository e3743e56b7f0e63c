/*
 * Reprices a checkout cart from the submitted lines, a cart discount and a tax lookup, and returns
 * either a validation failure or a PricedCart. Validation comes first: every line's tax must
 * exist, line discounts must be non-negative and within the line gross, and the cart discount must
 * fit in what remains. The cart discount is then spread over the lines, and each line becomes a
 * numbered SaleItem stamped with modifier and combo data from its matching base line. Totals are
 * then summed from the built items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>Mali fiş damgası; işlem ve cihaz bilgileri.</summary>
public sealed record FiscalStamp(Guid TransactionId, string ReceiptNo, string ZNo, string EkuNo,
    string DeviceSerial, string DocumentUuid);

/// <summary>Ödeme fiyatlama çıktısı; satırlar ve tutar özeti.</summary>
/// <param name="DiscountTotal">İskonto toplamı (satır + sepet).</param>
/// <param name="GrossTotal">İskonto öncesi tutar.</param>
/// <param name="LineDiscountTotal">Hesaplanan satır iskontoları toplamı.</param>
public sealed record PricedCart(IReadOnlyList<SaleItem> Items,
    decimal SubTotal, decimal TaxTotal, decimal GrandTotal,
    decimal DiscountTotal, decimal GrossTotal, decimal LineDiscountTotal,
    decimal CartDiscount);

/// <summary>Ödeme sepetini sunucuda tekrar fiyatlar (gövde tutarlarına güvenilmez). Yan etki yok.</summary>
public static class CheckoutPricer
{
    /// <summary>Satırları gövde sırasına göre numaralayıp SaleItem üretir.</summary>
    public static Result<PricedCart> Price(IReadOnlyList<CartLineDto> lines, decimal cartDiscount, IReadOnlyDictionary<Guid, Tax> taxesById) =>
        Price(lines, lines, lines.Select(_ => ResolvedLineModifiers.None).ToList(), cartDiscount, taxesById);

    /// <summary>Modifier birleşim oranlı fiyatlama. <paramref name="lines"/> fiyatlanmış taban satırlar (sepet
    /// dağılımından geçer); modifier seçimleri/fiyatları/katkıları ardından <see cref="ModifierResolver.Stamp"/> ile yazılır.</summary>
    public static Result<PricedCart> Price(IReadOnlyList<CartLineDto> baseLines, IReadOnlyList<CartLineDto> lines,
        IReadOnlyList<ResolvedLineModifiers> modifiers, decimal cartDiscount, IReadOnlyDictionary<Guid, Tax> taxesById)
    {
        // This check must run first, because every later step indexes taxesById directly and would
        // throw on a missing tax.
        foreach (var l in lines)
        {
            if (!taxesById.ContainsKey(l.TaxId))
                return Result.Failure<PricedCart>(Error.Validation($"Vergi tanımı bulunamadı: {l.TaxId}"));
        }

        // The discount is rounded before the comparison, so a value just above the gross can still
        // pass if rounding brings it down to it.
        if (lines.Any(l => l.LineDiscount < 0 || SaleMoney.Round(l.LineDiscount) > SaleTotalsCalculator.GrossTotal(
                l, taxesById[l.TaxId].Rate, taxesById[l.TaxId].IsInclusive)))
            return Result.Failure<PricedCart>(Error.Validation("Satır iskontosu satır brüt tutarını aşamaz"));

        decimal cart = SaleMoney.Round(cartDiscount);
        decimal preBill = lines.Sum(l => SaleTotalsCalculator.GrossTotal(l, taxesById[l.TaxId].Rate, taxesById[l.TaxId].IsInclusive));
        decimal lineDiscountTotal = lines.Sum(l => SaleMoney.Round(l.LineDiscount));
        // The cart discount may use only what line discounts leave: with a gross of 100 and line
        // discounts of 20, a cart discount of 80 passes and 80.01 fails.
        if (cart < 0 || cart > preBill - lineDiscountTotal)
            return Result.Failure<PricedCart>(Error.Validation("Sepet iskontosu geçersiz"));

        var distributed = SaleTotalsCalculator.DistributeCartDiscount(lines, cart, taxesById);

        var items = new List<SaleItem>(lines.Count);
        // baseLines and modifiers are read at the same index i, so both must have at least as many
        // entries as the distributed list.
        for (int i = 0; i < distributed.Count; i++)
        {
            var l = distributed[i];
            var tax = taxesById[l.TaxId];
            var item = SaleTotalsCalculator.BuildLine(l, i + 1, tax.Rate, tax.IsInclusive);
            ModifierResolver.Stamp(item, baseLines[i], modifiers[i]);
            ComboLines.Stamp(item, baseLines[i]);
            items.Add(item);
        }
        // Runs once after the loop because it needs the complete item list.
        ComboLines.StampHeaderPrices(items);

        var (sub, taxTotal, grand) = SaleTotalsCalculator.Totals(items);
        // Summed from the built items rather than the input, so it reflects the lines after the
        // cart discount was distributed.
        decimal discountTotal = items.Sum(i => i.LineDiscount);
        return Result.Success(new PricedCart(items, sub, taxTotal, grand, discountTotal, preBill, lineDiscountTotal, cart));
    }
}
