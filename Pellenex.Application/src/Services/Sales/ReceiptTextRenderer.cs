/*
 * Renders a SaleReceipt as a 40-column plain-text receipt with Turkish labels and tr-TR number
 * formatting. Render writes its sections in a fixed order: header, item lines, system charges, the
 * discount block, the tax summary, the grand total and payments, then a closing footer. Small
 * helpers format money, quantities, percentages, modifiers and discount labels. Most priced lines
 * pad a label to 28 characters and right-align the amount in 12.
 */
using System.Globalization;
using System.Text;

namespace Pellenex.Application.Services.Sales;

public static class ReceiptTextRenderer
{
    /// <summary>
    /// With this culture, 1250.5 formatted as N2 becomes "1.250,50", with a comma for decimals and
    /// a dot for grouping.
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Render(SaleReceipt r, string? businessName = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(businessName)) sb.AppendLine(businessName);
        sb.AppendLine($"Fiş No : {r.Number}");
        // The UTC timestamp is converted to the running machine's local time zone before it is
        // formatted.
        sb.AppendLine($"Tarih  : {r.DateUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr)}");
        if (!string.IsNullOrWhiteSpace(r.CashierName))
            sb.AppendLine($"Kasiyer: {r.CashierName}");
        sb.AppendLine(new string('-', 40));

        // System charges are held back here and printed after all ordinary items.
        foreach (var it in r.Items.Where(x => !x.IsSystemCharge))
        {
            if (it.IsComboHeader)
            {
                // Üst satır: menü adı + satır toplamı.
                sb.AppendLine(((it.Name ?? "")).PadRight(28) + Money(it.LineTotal).PadLeft(12));
            }
            else if (it.IsComboComponent)
            {
                // Bileşen: "  - Ad" satırı; fiyat yazılmaz.
                sb.AppendLine($"  - {it.Name}");
            }
            else
            {
            sb.AppendLine(it.IsComplimentary ? $"İKRAM - {it.Name}" : it.Name);
            foreach (var m in it.Modifiers ?? Array.Empty<ReceiptModifierLine>())
                sb.AppendLine(ModifierLine(m));
            if (!string.IsNullOrWhiteSpace(it.Sku)) sb.AppendLine($"  Kod: {it.Sku}");
            // A complimentary item still shows its unit price, but its line amount prints as zero;
            // for example, 2 units at 12.5 with rate 0.10 give "  2 x 12,50 ₺  (%10)".
            sb.AppendLine($"  {QuantityText(it)} x {Money(it.UnitPrice)}  (%{Pct(it.TaxRate)})".PadRight(28) + Money(it.IsComplimentary ? 0m : it.LineTotal).PadLeft(12));
            // A line discount gets its own row only when it is positive.
            if (it.LineDiscount > 0) sb.AppendLine($"  İsk: -{Money(it.LineDiscount)}");
            }
        }
        foreach (var chg in r.Items.Where(x => x.IsSystemCharge))
            sb.AppendLine((chg.Name + "  (%" + Pct(chg.TaxRate) + ")").PadRight(28) + Money(chg.LineTotal).PadLeft(12));
        sb.AppendLine(new string('-', 40));

        // The gross total and the discount rows appear only when the receipt has a positive
        // DiscountTotal.
        if (r.DiscountTotal > 0)
        {
            sb.AppendLine("BRÜT TOPLAM".PadRight(28) + Money(r.GrossTotal).PadLeft(12));
            // Whatever part of DiscountTotal ReceiptBuilder.SaleDiscountSum does not account for
            // is printed as one İSKONTO row. For example, a total of 30 against 20 gives a row of
            // 10.
            var aggregate = r.DiscountTotal - ReceiptBuilder.SaleDiscountSum(r);
            if (aggregate > 0) sb.AppendLine("İSKONTO".PadRight(28) + ("-" + Money(aggregate)).PadLeft(12));
            foreach (var d in r.SaleDiscounts ?? Array.Empty<ReceiptDiscountLine>())
                sb.AppendLine(DiscountLabel(d).PadRight(28) + ("-" + Money(d.Amount)).PadLeft(12));
        }

        sb.AppendLine("KDV ÖZETİ:");
        foreach (var t in r.TaxBreakdown)
            sb.AppendLine(($"  %{Pct(t.Rate)} (Matrah {Money(t.Base)})").PadRight(28) + Money(t.Tax).PadLeft(12));
        sb.AppendLine("KDV TOPLAM".PadRight(28) + Money(r.TaxTotal).PadLeft(12));
        sb.AppendLine(new string('=', 40));
        sb.AppendLine("GENEL TOPLAM".PadRight(28) + Money(r.GrandTotal).PadLeft(12));
        // When there are no payments, the payments section and its separator are both left out.
        if (r.Payments.Count > 0)
        {
            sb.AppendLine(new string('-', 40));
            foreach (var p in r.Payments)
                sb.AppendLine((p.Method ?? "").PadRight(28) + Money(p.Amount).PadLeft(12));
        }
        sb.AppendLine(new string('-', 40));
        sb.AppendLine("BİLGİ FİŞİDİR - MALİ DEĞERİ YOKTUR");
        return sb.ToString();
    }

    // Seçenek artı/eksisi fiş satırında da yansır: "  + İsim (+12,00)".
    // Sıfır ise yalnız "  + İsim" — gereksiz parantez yok.
    public static string ModifierLine(ReceiptModifierLine m) => m.PriceDelta == 0m
        ? "  + " + m.OptionName
        : $"  + {m.OptionName} ({(m.PriceDelta > 0 ? "+" : "-")}{Math.Abs(m.PriceDelta).ToString("N2", Tr)})";

    // Puan varsa "İskonto (N puan)". Points null veya 0 ise etiket aynen kalır.
    // N0 ile tam sayı biçimi (tr'de "1.250").
    public static string DiscountLabel(ReceiptDiscountLine d)
    {
        if (d.Points is not { } p || p <= 0) return d.Label;
        return d.Label + " (" + p.ToString("N0", Tr) + " puan)";
    }

    /// <summary>
    /// For example, 1234.5 becomes "1.234,50 ₺".
    /// </summary>
    static string Money(decimal v) => v.ToString("N2", Tr) + " ₺";

    // "2 kg" / "3 lt" tarzı — birim takip ediliyorsa birim suffix'li,
    // değilse saf sayı ("2").
    public static string QuantityText(ReceiptItemLine i) =>
        i.HasNonPieceUnit ? $"{Fmt(i.Quantity)} {i.UnitCode.Trim()}" : Fmt(i.Quantity);

    /// <summary>
    /// Prints at most three decimals and drops trailing zeros, so 2.500 gives "2,5" and 3 gives
    /// "3".
    /// </summary>
    static string Fmt(decimal v) => v.ToString("0.###", Tr);
    /// <summary>
    /// The rate is a fraction, so 0.2 gives "20" and 0.085 gives "8,5".
    /// </summary>
    static string Pct(decimal rate) => (rate * 100m).ToString("0.##", Tr);
}
