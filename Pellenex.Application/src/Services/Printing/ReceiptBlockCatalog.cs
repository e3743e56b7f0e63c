using Pellenex.Domain.Printing;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Fiş tipine göre izinli bloklar: mutfak fişine tutar/ödeme/fiyat/barkod blokları basılmaz.
/// </summary>
public static class ReceiptBlockCatalog
{
    /// <summary>Satış fişinde izinli bloklar.</summary>
    public static readonly IReadOnlySet<ReceiptBlockType> SatisBloklari = new HashSet<ReceiptBlockType>
    {
        ReceiptBlockType.BusinessName,
        ReceiptBlockType.SaleMeta,
        ReceiptBlockType.ReceiptNumber,
        ReceiptBlockType.ReceiptDate,
        ReceiptBlockType.CashierName,
        ReceiptBlockType.Items,
        ReceiptBlockType.Discount,
        ReceiptBlockType.SubTotal,
        ReceiptBlockType.TaxSummary,
        ReceiptBlockType.GrandTotal,
        ReceiptBlockType.Payments,
        ReceiptBlockType.Footer,
        ReceiptBlockType.Text,
        ReceiptBlockType.Separator,
        ReceiptBlockType.Barcode,
        ReceiptBlockType.QrCode,
    };

    /// <summary>
    /// Mutfak fişinde izinli bloklar: başlık, masa, fiş no, zaman, istasyon, ürünler, not, metin ve ayraç.
    /// </summary>
    public static readonly IReadOnlySet<ReceiptBlockType> MutfakBloklari = new HashSet<ReceiptBlockType>
    {
        ReceiptBlockType.KitchenHeader,
        ReceiptBlockType.TableName,
        ReceiptBlockType.TicketNumber,
        ReceiptBlockType.TicketTime,
        ReceiptBlockType.Station,
        ReceiptBlockType.KitchenItems,
        ReceiptBlockType.TicketNote,
        ReceiptBlockType.Text,
        ReceiptBlockType.Separator,
    };

    /// <summary>Tip → izinli blok kümesi.</summary>
    public static IReadOnlySet<ReceiptBlockType> For(ReceiptTemplateType type) => type switch
    {
        ReceiptTemplateType.Sale => SatisBloklari,
        ReceiptTemplateType.Kitchen => MutfakBloklari,
        _ => SatisBloklari,
    };
}
