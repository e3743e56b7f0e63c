using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

public static class ReceiptBuilder
{
    public const string LoyaltyDiscountLabel = "Puan indirimi";
    public const string ManualDiscountLabel = "İndirim";

    /// <summary>
    /// Every lookup is optional. Without one, the receipt falls back to the item's own unit or
    /// payment method, or to no SKU.
    /// </summary>
    public static SaleReceipt Build(
        Sale sale,
        IReadOnlyList<SaleItem> items,
        IReadOnlyList<Payment> payments,
        string cashierName,
        IReadOnlyDictionary<Guid, string>? paymentMethodNames = null,
        IReadOnlyDictionary<Guid, IReadOnlyList<SaleLineModifier>>? modifiers = null,
        IReadOnlyList<SaleDiscount>? saleDiscounts = null,
        IReadOnlyDictionary<Guid, string>? campaignNames = null,
        IReadOnlyDictionary<Guid, string>? unitCodes = null,
        IReadOnlyDictionary<Guid, string>? productSkus = null)
    {
        // Adisyon indirimlerinin kalem payları zaten kalemin LineDiscount/LineTotal'ına işlenmiştir
        // (SaleDiscountApplier); burada yalnız indirim satırları olarak listelenir.
        var discounts = (saleDiscounts ?? Array.Empty<SaleDiscount>()).Where(d => !d.IsDeleted && d.Amount > 0).ToList();

        // Kombo bileşenlerinin toplamı; ikram bileşenler 0 sayılır.
        decimal ComboComponentsTotal(SaleItem header) =>
            items.Where(c => c.ComboParentId == header.Id)
                .Sum(c => c.IsComplimentary ? 0m : c.LineTotal);

        // Lines are first sorted by LineNumber. The later stable sort by SystemKind then moves
        // system lines to the end and keeps this order inside each group.
        var lines = items.OrderBy(i => i.LineNumber)
            .Select(i =>
            {
                IReadOnlyList<ReceiptModifierLine>? mods = null;
                // A missing or empty modifier list gives null, so the line carries no modifier
                // block.
                if (modifiers is not null && modifiers.TryGetValue(i.Id, out var chosen) && chosen.Count > 0)
                    mods = chosen.Select(m => new ReceiptModifierLine(m.GroupName, m.OptionName, m.PriceDelta)).ToList();
                // ComboTotal example: a header of 5 with components of 30 and a complimentary 20
                // shows 35.
                return new ReceiptItemLine(
                    i.ProductName, i.Quantity, i.UnitPrice,
                    // Kombo header'ının görünür toplamı = kendi satırı + tüm bileşenleri.
                    i.IsComboHeader ? decimal.Round(i.LineTotal + ComboComponentsTotal(i), 2) : i.LineTotal,
                    i.TaxRate, i.LineDiscount, i.IsComplimentary, mods,
                    UnitCode: i.HasUnit && unitCodes != null && unitCodes.TryGetValue(i.UnitId, out var u) ? u : i.Unit,
                    Sku: productSkus != null && productSkus.TryGetValue(i.ProductId, out var sku) ? sku : null,
                    SystemKind: i.SystemKind,
                    IsComboHeader: i.IsComboHeader,
                    IsComboComponent: i.ComboParentId is not null);
            })
            // Sıralama: normal kalemler önce, ardından servis bedeli, en sonda diğer sistem kalemleri.
            // OrderBy kararlı — aynı grupta LineNumber sırası korunur.
            .OrderBy(l => l.SystemKind == null ? 0 : l.SystemKind == "ServiceCharge" ? 1 : 2)
            .ToList();

        // KDV özeti satır KDV'si üzerinden: matrah (KDV hariç) ve KDV tutarı.
        // Paket başlığı dağılıma dahil değil; kalemleri ayrı ayrı geçer.
        var taxes = items.Where(i => !i.IsComboHeader).GroupBy(i => i.TaxRate).OrderBy(g => g.Key)
            .Select(g => new ReceiptTaxLine(g.Key,
                decimal.Round(g.Sum(i => i.LineTotal - i.TaxAmount), 2),
                decimal.Round(g.Sum(i => i.TaxAmount), 2))).ToList();

        // Kısmi ödemeler — fişte her parça ayrı satır.
        var payLines = payments.Select(p =>
            new ReceiptPaymentLine(p.PaymentMethodId is { } pm && paymentMethodNames is not null
                && paymentMethodNames.TryGetValue(pm, out var name) ? name : p.Method.ToString(), p.Amount)).ToList();

        // Toplam indirim Sale.DiscountTotal'dan; yoksa satır indirimlerinin toplamı.
        var discountTotal = sale.DiscountTotal > 0
            ? sale.DiscountTotal
            : decimal.Round(items.Sum(i => i.LineDiscount), 2);
        // Brüt tutar: kalemlerin indirim öncesi toplamı.
        var gross = decimal.Round(items.Sum(i => i.LineTotal + i.LineDiscount), 2);

        // An unclosed sale uses its opening time. A blank currency is printed as TRY.
        return new SaleReceipt(
            sale.Number,
            sale.ClosedAtUtc ?? sale.OpenedAtUtc,
            cashierName,
            string.IsNullOrWhiteSpace(sale.Currency) ? "TRY" : sale.Currency,
            lines,
            taxes,
            sale.SubTotal,
            sale.TaxTotal,
            sale.GrandTotal,
            payLines,
            gross,
            discountTotal,
            // Puan indirimi en sonda; diğerleri oluşturulma sırasına göre.
            (IReadOnlyList<ReceiptDiscountLine>?)(discounts.Count == 0 ? null : discounts
                .OrderBy(d => d.Kind == "Loyalty" ? 1 : 0)
                .ThenBy(d => d.CreatedAtUtc)
                .Select(d => new ReceiptDiscountLine(d.Kind, DiscountLabel(d, campaignNames), d.Amount,
                    d.Kind == "Loyalty" ? d.Points : null)).ToList()));
    }

    /// <summary>
    /// Any kind other than Manual or Loyalty is labelled as a campaign. If the campaign id is
    /// missing or not in the lookup, the manual label follows the prefix.
    /// </summary>
    public static string DiscountLabel(SaleDiscount discount, IReadOnlyDictionary<Guid, string>? campaignNames = null) =>
        discount.Kind switch
        {
            "Manual" => ManualDiscountLabel,
            "Loyalty" => LoyaltyDiscountLabel,
            // Kampanya adı bilinmiyorsa genel indirim etiketi kullanılır.
            _ => $"Kampanya: {(discount.CampaignId is { } cid && campaignNames?.TryGetValue(cid, out var n) == true ? n : ManualDiscountLabel)}"
        };

    /// <summary>Fişteki tüm indirim satırlarının toplamı (Loyalty + Manuel + Campaign).</summary>
    public static decimal SaleDiscountSum(SaleReceipt receipt) =>
        receipt.SaleDiscounts?.Sum(d => d.Amount) ?? 0m;
}
