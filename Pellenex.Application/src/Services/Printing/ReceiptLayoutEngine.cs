/*
 * Turns a sale receipt and a template into print lines for a fixed-width printer. Build renders
 * each visible block in template order through AppendBlock, using either the template given or the
 * default sale template at the options' width. It then always appends the non-fiscal notice from
 * MaliUyariSatirlari. Widths are normalized to 32 or 42 columns, and each content line is clipped
 * to the paper width minus the block's indent. Amounts, quantities, rates and dates use Turkish
 * culture formatting.
 */
using System.Globalization;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Template'i (<see cref="ReceiptTemplate"/>) gerçek baskı satırlarına çevirir; sadece görünür bloklar basılır.
/// </summary>
public static class ReceiptLayoutEngine
{
    /// <summary>Her zaman basılan mali-olmayan ibare.</summary>
    public const string MaliDegeriYokturIbaresi = "BİLGİ FİŞİDİR - MALİ DEĞERİ YOKTUR";

    /// <summary>Verilen <see cref="ReceiptLayoutOptions.WidthChars"/> ile varsayılan şablondan biçimlendirir.</summary>
    public static IReadOnlyList<PrintLine> Build(SaleReceipt receipt, ReceiptLayoutOptions options)
        => Build(receipt, ReceiptTemplate.Default(options.WidthChars), options);

    /// <summary>İçerik bloklarını basar + zorunlu mali-olmayan ibareyi her zaman bastırır.</summary>
    public static IReadOnlyList<PrintLine> Build(SaleReceipt receipt, ReceiptTemplate template, ReceiptLayoutOptions options)
    {
        // Block lines come first and the notice is appended after them, so no template can drop or
        // reorder it; BuildBlocks alone returns the content without the notice.
        var lines = new List<PrintLine>(BuildBlocks(receipt, template, options));
        // The template's width is normalized again inside, so an unsupported width gives a
        // 42-column notice, matching the blocks.
        lines.AddRange(MaliUyariSatirlari(template.WidthChars));
        return lines;
    }

    /// <summary>Şablon bloklarını (sıra + görünürlük + hizalama/kalınlık + girinti) sırayla basar; mali ibare YOK.</summary>
    public static IReadOnlyList<PrintLine> BuildBlocks(SaleReceipt receipt, ReceiptTemplate template, ReceiptLayoutOptions options)
    {
        // Any width other than 32 or 42 falls back to 42; a template declaring 48 prints at 42
        // columns.
        int genislik = ReceiptTemplate.Normalize(template.WidthChars);
        var lines = new List<PrintLine>();
        foreach (var block in template.Blocks)
        {
            // Hidden blocks produce no lines at all, not even blank ones.
            if (!block.Visible)
            {
                continue;
            }
            AppendBlock(lines, block, receipt, options, genislik);
        }
        return lines;
    }

    /// <summary>Mali-olmayan ibareyi bir ayraç satırının ardından genişliğe göre kelime kelime sarar.</summary>
    public static IReadOnlyList<PrintLine> MaliUyariSatirlari(int widthChars)
    {
        int genislik = ReceiptTemplate.Normalize(widthChars);
        var lines = new List<PrintLine>
        {
            new(new string('-', genislik), PrintAlign.Left),
        };
        string tampon = string.Empty;
        string[] kelimeler = MaliDegeriYokturIbaresi.Split(' ');
        foreach (string kelime in kelimeler)
        {
            // Greedy word wrap: a line is flushed only when the next word would overflow it. The
            // notice is 34 characters, so at 42 columns it fits on one line; at 32 columns the
            // first five words (27 characters) form one line and the last word goes to a second.
            string deneme = tampon.Length == 0 ? kelime : tampon + " " + kelime;
            // A word is always accepted into an empty buffer even if it is wider than the line;
            // Clip cuts it when the line is written.
            if (deneme.Length <= genislik || tampon.Length == 0)
            {
                tampon = deneme;
            }
            else
            {
                lines.Add(new PrintLine(Clip(tampon, genislik), PrintAlign.Center, Bold: true));
                tampon = kelime;
            }
        }
        // Flushes the last partial line.
        if (tampon.Length > 0)
        {
            lines.Add(new PrintLine(Clip(tampon, genislik), PrintAlign.Center, Bold: true));
        }
        return lines;
    }

    private static void AppendBlock(List<PrintLine> lines, ReceiptBlock block, SaleReceipt receipt,
        ReceiptLayoutOptions options, int kagitGenisligi)
    {
        // Clamped to leave at least 12 content columns: at most 30 on 42-column paper and 20 on
        // 32-column paper; negative indents become 0.
        int ind = ReceiptTemplate.NormalizeIndent(block.Indent, kagitGenisligi);
        // Example: indent 4 on 42 columns leaves 38 content columns, so each line including its
        // leading spaces stays at 42.
        int genislik = kagitGenisligi - ind;   // içerik satırları girinti kadar sağa kaymış olur
        switch (block.Type)
        {
            case ReceiptBlockType.BusinessName:
                if (!string.IsNullOrWhiteSpace(options.BusinessName))
                {
                    lines.Add(Line(block, Clip(options.BusinessName!, genislik), ind));
                }
                // Address and phone depend on the business name being set; without a name none of
                // the three lines print.
                if (!string.IsNullOrWhiteSpace(options.BusinessName))
                {
                    // Copy of the block with bold and double height off, so only the name keeps
                    // the larger style while alignment and indent stay the same.
                    var detay = block with { Bold = false, DoubleHeight = false };
                    if (!string.IsNullOrWhiteSpace(options.BusinessAddress))
                    {
                        lines.Add(Line(detay, Clip(options.BusinessAddress!, genislik), ind));
                    }
                    if (!string.IsNullOrWhiteSpace(options.BusinessPhone))
                    {
                        lines.Add(Line(detay, Clip("Tel: " + options.BusinessPhone, genislik), ind));
                    }
                }
                break;

            case ReceiptBlockType.Text:
                if (!string.IsNullOrWhiteSpace(block.Value))
                {
                    lines.Add(Line(block, Clip(block.Value!, genislik), ind));
                }
                break;

            // Combines the lines that ReceiptNumber, ReceiptDate and CashierName print separately;
            // a template with both forms prints them twice.
            case ReceiptBlockType.SaleMeta:
                lines.Add(Line(block, Clip(FisNoSatiri(receipt), genislik), ind));
                lines.Add(Line(block, Clip(TarihSatiri(receipt), genislik), ind));
                if (!string.IsNullOrWhiteSpace(receipt.CashierName))
                {
                    lines.Add(Line(block, Clip(KasiyerSatiri(receipt), genislik), ind));
                }
                break;

            case ReceiptBlockType.ReceiptNumber:
                lines.Add(Line(block, Clip(FisNoSatiri(receipt), genislik), ind));
                break;

            case ReceiptBlockType.ReceiptDate:
                lines.Add(Line(block, Clip(TarihSatiri(receipt), genislik), ind));
                break;

            case ReceiptBlockType.CashierName:
                if (!string.IsNullOrWhiteSpace(receipt.CashierName))
                {
                    lines.Add(Line(block, Clip(KasiyerSatiri(receipt), genislik), ind));
                }
                break;

            case ReceiptBlockType.Items:
                foreach (var item in receipt.Items)
                {
                    // System charges and combo headers print a single name-and-amount row with no
                    // quantity, code or tax detail.
                    if (item.IsSystemCharge)
                    {
                        lines.Add(Line(block, TwoColumn(item.Name, Money(item.LineTotal), genislik), ind));
                        continue;
                    }
                    // Kombine PAKET satırı: üst başlık (ad + tutar) + alt bileşenlerde fiyat yok.
                    if (item.IsComboHeader)
                    {
                        lines.Add(Line(block, TwoColumn(item.Name, Money(item.LineTotal), genislik), ind));
                        continue;
                    }
                    // Components show only an indented name; the package price sits on the combo
                    // header row.
                    if (item.IsComboComponent)
                    {
                        lines.Add(Line(block, Clip("  - " + item.Name, genislik), ind));
                        continue;
                    }
                    // Regular items get a name line, then modifier lines, an optional code line,
                    // the quantity/price row and an optional line-discount row.
                    lines.Add(Line(block, Clip(item.IsComplimentary ? "İKRAM - " + item.Name : item.Name, genislik), ind));
                    // Modifier alt satırları — devamına Kod/qty basılır.
                    foreach (var mod in item.Modifiers ?? [])
                    {
                        lines.Add(Line(block, Clip(ReceiptTextRenderer.ModifierLine(mod), genislik), ind));
                    }
                    if (!string.IsNullOrWhiteSpace(item.Sku))
                    {
                        lines.Add(Line(block, Clip("  Kod: " + item.Sku, genislik), ind));
                    }
                    // Example: quantity 2, unit price 12.5 and rate 0.18 give "  2 x 12,50 (%18)";
                    // for a non-piece unit the trimmed unit code follows the quantity.
                    string detay = $"  {Qty(item.Quantity)}"
                        + (item.HasNonPieceUnit ? " " + item.UnitCode.Trim() : string.Empty)
                        + $" x {Money(item.UnitPrice)} (%{Pct(item.TaxRate)})";
                    // Complimentary items print 0,00 in the amount column whatever their line
                    // total.
                    lines.Add(Line(block, TwoColumn(detay, Money(item.IsComplimentary ? 0m : item.LineTotal), genislik), ind));
                    if (item.LineDiscount > 0m)
                    {
                        lines.Add(Line(block, Clip("  İsk: -" + Money(item.LineDiscount), genislik), ind));
                    }
                }
                break;

            case ReceiptBlockType.SubTotal:
                lines.Add(Line(block, TwoColumn("ARA TOPLAM", Money(receipt.SubTotal), genislik), ind));
                break;

            case ReceiptBlockType.Discount:
                // The whole section, including the gross total, is skipped when there is no
                // discount.
                if (receipt.DiscountTotal > 0m)
                {
                    lines.Add(Line(block, TwoColumn("BRÜT TOPLAM", Money(receipt.GrossTotal) + " TL", genislik), ind));
                    // Share of the total discount not covered by ReceiptBuilder.SaleDiscountSum.
                    // Example: DiscountTotal 15 with a sum of 10 prints an İSKONTO row of 5,00,
                    // then each sale discount; 0 or less prints no İSKONTO row.
                    decimal satisAltisum = receipt.DiscountTotal - ReceiptBuilder.SaleDiscountSum(receipt);
                    if (satisAltisum > 0m)
                    {
                        lines.Add(Line(block, TwoColumn("İSKONTO", "-" + Money(satisAltisum) + " TL", genislik), ind));
                    }
                    foreach (var d in receipt.SaleDiscounts ?? [])
                    {
                        lines.Add(Line(block, TwoColumn(ReceiptTextRenderer.DiscountLabel(d), "-" + Money(d.Amount) + " TL", genislik), ind));
                    }
                }
                break;

            case ReceiptBlockType.TaxSummary:
                lines.Add(Line(block, Clip("KDV OZETI:", genislik), ind));
                foreach (var t in receipt.TaxBreakdown)
                {
                    lines.Add(Line(block, TwoColumn($"  %{Pct(t.Rate)} (Matrah {Money(t.Base)})", Money(t.Tax), genislik), ind));
                }
                lines.Add(Line(block, TwoColumn("KDV TOPLAM", Money(receipt.TaxTotal), genislik), ind));
                break;

            case ReceiptBlockType.GrandTotal:
                lines.Add(Line(block, TwoColumn("GENEL TOPLAM", Money(receipt.GrandTotal) + " TL", genislik), ind));
                break;

            case ReceiptBlockType.Payments:
                foreach (var p in receipt.Payments)
                {
                    lines.Add(Line(block, TwoColumn(PaymentLabel(p.Method), Money(p.Amount), genislik), ind));
                }
                break;

            case ReceiptBlockType.Separator:
                // Only the first character of Value is used; a null or empty value gives '-'.
                char ayraçKar = string.IsNullOrEmpty(block.Value) ? '-' : block.Value![0];
                // Separators ignore the block's alignment, bold and double height and fill exactly
                // the content width after the indent.
                lines.Add(new PrintLine(Bosluk(ind) + new string(ayraçKar, genislik), PrintAlign.Left));
                break;

            case ReceiptBlockType.Barcode:
            case ReceiptBlockType.QrCode:
                // Both codes encode the receipt number, so nothing prints when it is blank.
                if (!string.IsNullOrWhiteSpace(receipt.Number))
                {
                    var tip = block.Type == ReceiptBlockType.Barcode
                        ? BarcodeKind.Code128
                        : BarcodeKind.Qr;
                    // The bracketed text is what the line shows as text; the PrintBarcode payload
                    // carries the number and code kind.
                    string gosterim = tip == BarcodeKind.Code128
                        ? "[||| " + receipt.Number + " |||]"
                        : "[QR: " + receipt.Number + "]";
                    // Left alignment becomes Center for codes; other alignments pass through.
                    lines.Add(new PrintLine(
                        Clip(gosterim, genislik),
                        block.Align == PrintAlign.Left ? PrintAlign.Center : block.Align,
                        block.Bold,
                        block.DoubleHeight,
                        new PrintBarcode(receipt.Number, tip)));
                }
                break;

            case ReceiptBlockType.Footer:
                if (!string.IsNullOrWhiteSpace(options.Footer))
                {
                    // The footer gets its own dash line, printed only when footer text exists.
                    lines.Add(new PrintLine(Bosluk(ind) + new string('-', genislik), PrintAlign.Left));
                    lines.Add(Line(block, Clip(options.Footer!, genislik), ind));
                }
                break;
        }
    }

    // "Fis No: " leaves the 24-character sale number whole on a 32-column receipt.
    private static string FisNoSatiri(SaleReceipt r) => "Fis No: " + r.Number;

    /// <summary>
    /// DateUtc is converted to the machine's local time before formatting.
    /// </summary>
    private static string TarihSatiri(SaleReceipt r) => "Tarih  : " + r.DateUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);

    private static string KasiyerSatiri(SaleReceipt r) => "Kasiyer: " + r.CashierName;

    /// <summary>
    /// The indent becomes leading spaces in the text; callers clip the text to the width left after
    /// the indent.
    /// </summary>
    private static PrintLine Line(ReceiptBlock block, string text, int indent)
        => new(Bosluk(indent) + text, block.Align, block.Bold, block.DoubleHeight);

    private static string Bosluk(int n) => n <= 0 ? string.Empty : new string(' ', n);

    /// <summary>
    /// Unknown method names are printed unchanged.
    /// </summary>
    private static string PaymentLabel(string method) => method switch
    {
        "Cash" => "Nakit",
        "Card" => "Kredi Karti",
        "Voucher" => "Yemek Karti",
        "OnAccount" => "Veresiye",
        "Transfer" or "TransferEft" => "Havale/EFT",
        _ => method,
    };

    /// <summary>
    /// Right-aligns the amount by padding the label: at width 42 an 8-character amount such as
    /// "1.234,50" leaves 34 columns, and the label is clipped or padded to exactly 34. If the
    /// amount alone fills the width, only the clipped amount prints.
    /// </summary>
    private static string TwoColumn(string label, string amount, int width)
    {
        if (amount.Length >= width)
        {
            return Clip(amount, width);
        }
        int labelWidth = width - amount.Length;
        return Clip(label, labelWidth).PadRight(labelWidth) + amount;
    }

    /// <summary>
    /// Plain truncation; strings within the limit come back unchanged.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Turkish grouping and decimal separators: 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", Tr);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2 prints "2", 1.25 prints "1,25".
    /// </summary>
    private static string Qty(decimal v) => v.ToString("0.###", Tr);

    /// <summary>
    /// Rates are fractions: 0.18 prints "18" and 0.085 prints "8,5".
    /// </summary>
    private static string Pct(decimal rate) => (rate * 100m).ToString("0.##", Tr);

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
