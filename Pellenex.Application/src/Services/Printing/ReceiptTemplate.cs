namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Fiş blok tipi — tüm fiş tiplerinin ortak enum'u.
/// <see cref="ReceiptBlockCatalog.For"/> tipe göre izinli alt-kümeyi bildirir.
/// </summary>
public enum ReceiptBlockType
{
    /// <summary>İşletme adı; ayrıca varsa adres ve telefon satırları.</summary>
    BusinessName,
    /// <summary>Fiş numarası + tarih + kasiyer bilgi başlığı.</summary>
    SaleMeta,
    /// <summary>Yalnız fiş numarası satırı.</summary>
    ReceiptNumber,
    /// <summary>Yalnız tarih satırı.</summary>
    ReceiptDate,
    /// <summary>Yalnız kasiyer adı satırı (bilinmiyorsa basılmaz).</summary>
    CashierName,
    /// <summary>Ürün satırları (İKRAM rozeti, modifier, kod, miktar, satır iskontosu).</summary>
    Items,
    /// <summary>BRÜT TOPLAM + iskonto + satış iskontosu alt-kalemleri.</summary>
    Discount,
    /// <summary>ARA TOPLAM satırı.</summary>
    SubTotal,
    /// <summary>KDV özeti tablosu (oran / matrah / vergi + toplam).</summary>
    TaxSummary,
    /// <summary>GENEL TOPLAM.</summary>
    GrandTotal,
    /// <summary>Ödemeler dökümü (Nakit / Kredi Kartı / …).</summary>
    Payments,
    /// <summary>Sabit alt bilgi.</summary>
    Footer,
    /// <summary>Serbest metin — <see cref="ReceiptBlock.Value"/> = metin.</summary>
    Text,
    /// <summary>Ayraç — <see cref="ReceiptBlock.Value"/> = ayraç karakteri (örn. '-', '=').</summary>
    Separator,
    /// <summary>Fiş numarasından barkod.</summary>
    Barcode,
    /// <summary>Fiş numarasından QR kod.</summary>
    QrCode,
    /// <summary>Mutfak fişi başlığı.</summary>
    KitchenHeader,
    /// <summary>Masa adı.</summary>
    TableName,
    /// <summary>Mutfak fişi numarası.</summary>
    TicketNumber,
    /// <summary>Mutfak fişi zamanı.</summary>
    TicketTime,
    /// <summary>İstasyon.</summary>
    Station,
    /// <summary>Mutfak ürün satırları.</summary>
    KitchenItems,
    /// <summary>Sipariş notu.</summary>
    TicketNote,
}

/// <summary>
/// Şablondaki tek blok — tip + görünürlük + hizalama/kalınlık + değer + sol girinti.
/// </summary>
/// <param name="Type">Blok tipi.</param>
/// <param name="Visible">Fişte görünür mü.</param>
/// <param name="Align">Hizalama.</param>
/// <param name="Bold">Kalın.</param>
/// <param name="DoubleHeight">Çift boy.</param>
/// <param name="Value">Serbest metin / ayraç karakteri.</param>
/// <param name="Indent">Sol girinti — satır başına sabit ön boşluk sayısı.</param>
public sealed record ReceiptBlock(
    ReceiptBlockType Type,
    bool Visible = true,
    Pellenex.Application.Abstractions.Printing.PrintAlign Align = Pellenex.Application.Abstractions.Printing.PrintAlign.Left,
    bool Bold = false,
    bool DoubleHeight = false,
    string? Value = null,
    int Indent = 0);

/// <summary>
/// Fiş şablonu: toplam karakter genişliği + sıralı blok listesi.
/// </summary>
public sealed record ReceiptTemplate(int WidthChars, IReadOnlyList<ReceiptBlock> Blocks)
{
    /// <summary>Varsayılan fiş genişliği (80 mm termal kağıt / 42 karakter).</summary>
    public const int DefaultWidth = 42;

    /// <summary>Desteklenen fiş genişlikleri (58 mm termal kağıt = 32 karakter · 80 mm = 42 karakter).</summary>
    public static readonly int[] SupportedWidths = [32, 42];

    /// <summary>Girintiden sonra kalması gereken en az içerik genişliği.</summary>
    public const int MinContentWidth = 12;

    /// <summary>Varsayılan satış fişi şablonu.</summary>
    public static ReceiptTemplate Default(int widthChars = DefaultWidth) => new(
        Normalize(widthChars),
        [
            new ReceiptBlock(ReceiptBlockType.BusinessName, Align: Pellenex.Application.Abstractions.Printing.PrintAlign.Center, Bold: true, DoubleHeight: true),
            new ReceiptBlock(ReceiptBlockType.ReceiptNumber),
            new ReceiptBlock(ReceiptBlockType.ReceiptDate),
            new ReceiptBlock(ReceiptBlockType.CashierName),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "-"),
            new ReceiptBlock(ReceiptBlockType.Items),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "-"),
            new ReceiptBlock(ReceiptBlockType.Discount),
            new ReceiptBlock(ReceiptBlockType.TaxSummary),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "="),
            new ReceiptBlock(ReceiptBlockType.GrandTotal, Bold: true),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "-"),
            new ReceiptBlock(ReceiptBlockType.Payments),
            new ReceiptBlock(ReceiptBlockType.Footer, Align: Pellenex.Application.Abstractions.Printing.PrintAlign.Center),
        ]);

    /// <summary>Desteklenmeyen genişlikte varsayılan genişliğe döner.</summary>
    public static int Normalize(int widthChars)
        => SupportedWidths.Contains(widthChars) ? widthChars : DefaultWidth;

    /// <summary>Girintiyi [0, widthChars − MinContentWidth] aralığına sıkıştırır.</summary>
    public static int NormalizeIndent(int indent, int widthChars)
        => Math.Clamp(indent, 0, Math.Max(0, widthChars - MinContentWidth));

    /// <summary>Varsayılan mutfak fişi şablonu.</summary>
    public static ReceiptTemplate MutfakVarsayilan(int widthChars = DefaultWidth) => new(
        Normalize(widthChars),
        [
            new ReceiptBlock(ReceiptBlockType.KitchenHeader, Align: Pellenex.Application.Abstractions.Printing.PrintAlign.Center, Bold: true, DoubleHeight: true),
            new ReceiptBlock(ReceiptBlockType.TableName, Align: Pellenex.Application.Abstractions.Printing.PrintAlign.Center, Bold: true, DoubleHeight: true),
            new ReceiptBlock(ReceiptBlockType.TicketNumber),
            new ReceiptBlock(ReceiptBlockType.TicketTime),
            new ReceiptBlock(ReceiptBlockType.Station),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "="),
            new ReceiptBlock(ReceiptBlockType.KitchenItems, Bold: true, DoubleHeight: true),
            new ReceiptBlock(ReceiptBlockType.Separator, Value: "="),
            new ReceiptBlock(ReceiptBlockType.TicketNote),
        ]);

    /// <summary>Fiş tipine göre varsayılan şablon.</summary>
    public static ReceiptTemplate DefaultFor(Pellenex.Domain.Printing.ReceiptTemplateType type, int widthChars = DefaultWidth) => type switch
    {
        Pellenex.Domain.Printing.ReceiptTemplateType.Sale => Default(widthChars),
        Pellenex.Domain.Printing.ReceiptTemplateType.Kitchen => MutfakVarsayilan(widthChars),
        _ => Default(widthChars),
    };
}
