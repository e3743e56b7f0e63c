/*
 * Turns a sale's decimal-money lines into a kuruş-based fiscal "Sale" basket, returning a
 * validation failure at the first inconsistency found. Each line is checked and converted in order
 * while its net amount is summed. The cart discount, the grand total and the payments are then
 * checked against that sum. The only new figures are each line's net and the basket total.
 */
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Pellenex satışı → ÖKC "Sale" taslağı. Rakamı TEKRAR hesaplamaz, yalnızca dönüştürür ve denetler:
/// kalem `GrossTotal` (= KDV dahil) – `LineDiscount` satırın net tutarı, `UnitPriceGross` birim fiyat,
/// `TaxRateBp` KDV oranıdır.
///
/// Pellenex ondalık para, ÖKC kuruş ister; dönüşüm <see cref="FiscalUnits"/> ile yapılır.
/// Miktar en fazla 3 ondalık basamak olabilir (<see cref="FiscalUnits.IsExactMilli"/>); cihazın
/// hesaplayacağı satır tutarı (<see cref="FiscalUnits.LineAmountKurus"/>) Pellenex tutarıyla birebir
/// uyuşmazsa, sepet toplamı satış toplamını ya da ödeme toplamı sepet toplamını tutmazsa taslak
/// reddedilir.
/// </summary>
public static class FiscalBasketBuilder
{
    public static Result<FiscalBasket> Build(Guid transactionId, Guid basketId,
        IReadOnlyList<FiscalLineInput> lines, decimal cartDiscount, decimal grandTotal,
        IReadOnlyList<FiscalBasketPayment> payments, string? customerTaxNo = null, string? note = null,
        bool allowNoSection = false)
    {
        // The loop returns on the first bad line, so a message names only one fault.
        if (lines.Count == 0) return Fail("Sepet boş");

        var fl = new List<FiscalBasketLine>(lines.Count);
        long lineSum = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var name = l.Name.Trim();
            // The message uses the 1-based position because the name itself is empty.
            if (name.Length == 0) return Fail($"{i + 1}. satırın adı boş; ÖKC'ye gönderilemez.");
            if (l.Quantity <= 0) return Fail($"{name}: miktar sıfırdan büyük olmalı.");
            if (!FiscalUnits.IsExactMilli(l.Quantity))
                return Fail($"{name}: ÖKC miktarı en fazla 3 ondalık basamak destekler.");
            var qMilli = FiscalUnits.ToQuantityMilli(l.Quantity);
            var unitKurus = FiscalUnits.ToKurus(l.UnitPriceGross);
            var gross = FiscalUnits.ToKurus(l.GrossTotal);
            // The device's amount from unit price and milli-quantity must equal the sale's gross
            // kuruş exactly. A mismatch rejects the basket instead of adjusting either value.
            var computed = FiscalUnits.LineAmountKurus(unitKurus, qMilli);
            if (computed != gross)
                return Fail($"{name}: cihaz satır tutarı ({FiscalUnits.FormatKurus(computed)}) Pellenex tutarıyla "
                    + $"({FiscalUnits.FormatKurus(gross)}) uyuşmuyor (yuvarlama farkı); miktarı veya fiyatı düzeltin.");
            var disc = FiscalUnits.ToKurus(l.LineDiscount);
            // Keeping the discount within 0..gross keeps net from going negative.
            if (disc < 0 || disc > gross) return Fail($"{name}: satır iskontosu satır tutarını aşamaz.");
            // Section 0 passes only with allowNoSection. Negative sections always fail.
            if (l.SectionNo < 0 || (l.SectionNo == 0 && !allowNoSection))
                return Fail($"{name}: ÖKC kısmı çözülmedi.");
            // Example: gross 1000 kuruş with discount 150 gives net 850.
            var net = gross - disc;
            lineSum += net;
            fl.Add(new FiscalBasketLine(i + 1, name, string.IsNullOrWhiteSpace(l.Barcode) ? null : l.Barcode.Trim(),
                qMilli, l.Unit, unitKurus, disc, net, l.TaxRateBp, l.SectionNo));
        }

        var cart = FiscalUnits.ToKurus(cartDiscount);
        // Example: line nets 850 and 400 give lineSum 1250. A cart discount of 50 gives total
        // 1200, and grandTotal must convert to exactly 1200.
        if (cart < 0 || cart > lineSum) return Fail("Sepet iskontosu geçersiz");
        var total = lineSum - cart;
        var want = FiscalUnits.ToKurus(grandTotal);
        if (total != want)
            return Fail($"ÖKC toplamı ({FiscalUnits.FormatKurus(total)}) satış toplamıyla ({FiscalUnits.FormatKurus(want)}) uyuşmuyor.");
        // Total cannot be negative here, so this rejects exactly zero.
        if (total <= 0) return Fail("Sıfır tutarlı satış ÖKC'ye gönderilemez.");
        // An empty payment list sums to 0, which never matches the positive total.
        if (payments.Any(p => p.AmountKurus <= 0)) return Fail("Ödeme tutarı sıfırdan büyük olmalı");
        var paySum = payments.Sum(p => p.AmountKurus);
        if (paySum != total)
            return Fail($"Ödeme toplamı ({FiscalUnits.FormatKurus(paySum)}) ÖKC toplamıyla ({FiscalUnits.FormatKurus(total)}) uyuşmuyor.");

        // The cart discount is stored in kuruş, not as the decimal input.
        return Result.Success(new FiscalBasket(transactionId, basketId, "Sale", fl, cart, total,
            payments, string.IsNullOrWhiteSpace(customerTaxNo) ? null : customerTaxNo.Trim(),
            string.IsNullOrWhiteSpace(note) ? null : note.Trim()));
    }

    /// <summary>
    /// Every failure here is a validation error.
    /// </summary>
    private static Result<FiscalBasket> Fail(string message)
        => Result.Failure<FiscalBasket>(Error.Validation(message));
}
