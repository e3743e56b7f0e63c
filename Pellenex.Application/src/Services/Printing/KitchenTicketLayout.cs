/*
 * Turns a kitchen ticket and its items into an ordered list of PrintLine values, leaving the
 * sending of those lines to a printer to other code. Build applies a ReceiptTemplate: optional
 * copy lines come first, then each visible block is expanded by Ekle, and the fixed disclaimer
 * lines always come last. BuildVoid uses its own fixed layout and lists only the cancelled
 * quantities. Both paths share Konum for the table line, Adet for quantities and EkleMaliUyari for
 * the closing disclaimer, and all widths come from ReceiptTemplate.Normalize.
 */
using System.Globalization;
using System.Linq;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Mutfak fiş layout’u saf domain’e göre üretilir; fiziksel yazıcıya gönderim bunun üstünde
/// soyuttur. Böylece farklı kâğıt ölçüsü gelince motor yerine şablon değişir.
/// </summary>
public static class KitchenTicketLayout
{
    /// <summary>
    /// The Turkish culture fixes the date format output and the decimal comma used by Adet,
    /// whatever the machine's current culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // Yasal başlık değil; sadece bu çıktının bir fiş olmadığını bildiriyoruz.
    private const string MaliDegeriYokturIbaresi = "MALİ DEĞERİ YOKTUR - FİŞ YERİNE GEÇMEZ";
    
    /// <summary>
    /// Konum returns this value when there is no table name but the ticket has a TableId; BuildVoid
    /// compares against it to choose its own "MASA:" wording.
    /// </summary>
    private const string BosKonum = "PAKET / TEZGAH";

    /// <summary>Yerleşik kâğıt ölçüsü (geriye uyumlu imza). Tasarımcının kaydettiği layout
    /// <see cref="Build(KitchenTicket, IReadOnlyList{KitchenTicketItem}, string, ReceiptTemplate, int, string?)"/> ile gelir.</summary>
    public static IReadOnlyList<PrintLine> Build(
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        int widthChars = 42,
        int copyNumber = 0,
        string? reprintReason = null)
        => Build(ticket, items, tableName, ReceiptTemplate.MutfakVarsayilan(widthChars), copyNumber, reprintReason);

    /// <summary>
    /// Mutfak fiş satırları — şablondaki görünür bloklar sırayla basılır.
    /// <paramref name="copyNumber"/> > 0 ise "KOPYA #N" satırı + nedeni basılır; bu satırlar
    /// şablondan bağımsızdır — tasarımcı kopya tanıklığını silemez.
    /// </summary>
    public static IReadOnlyList<PrintLine> Build(
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        ReceiptTemplate template,
        int copyNumber = 0,
        string? reprintReason = null)
    {
        // Every block width and indent below is measured against this normalized paper width, not
        // against the raw template value.
        var kagit = ReceiptTemplate.Normalize(template.WidthChars);
        var lines = new List<PrintLine>();

        // The copy lines are added before any template block, so a reprint is marked at the top
        // even when the template is empty; they are neither truncated nor indented.
        if (copyNumber > 0)
        {
            lines.Add(new PrintLine($"KOPYA #{copyNumber}", PrintAlign.Center, Bold: true, DoubleHeight: true));
            // A null, empty or whitespace-only reason prints nothing, so a reprint still shows
            // only the copy number.
            if (!string.IsNullOrWhiteSpace(reprintReason))
                lines.Add(new PrintLine("Neden: " + reprintReason.Trim(), PrintAlign.Left));
        }

        // Blocks print in the template's list order; a block with Visible false adds no lines at
        // all.
        foreach (var block in template.Blocks)
        {
            if (!block.Visible) continue;
            Ekle(lines, block, ticket, items, tableName, kagit);
        }

        // Garanti alt kısıt: kullanıcı şablonundan tamamen silinse bile "fiş yerine geçmez"
        // uyarısı her fişte basılır (tasarımcının silemediği denetim satırı).
        EkleMaliUyari(lines, kagit);
        return lines;
    }

    /// <summary>
    /// Splits the disclaimer into chunks of at most width characters, each centred on its own line;
    /// with a width of 20, the 38-character text prints as a 20-character line followed by an
    /// 18-character one.
    /// </summary>
    private static void EkleMaliUyari(List<PrintLine> lines, int width)
    {
        for (var i = 0; i < MaliDegeriYokturIbaresi.Length; i += width)
            lines.Add(new PrintLine(MaliDegeriYokturIbaresi.Substring(i, Math.Min(width, MaliDegeriYokturIbaresi.Length - i)), PrintAlign.Center));
    }

    /// <summary>
    /// İptal mutfak fişi yalnızca iptal edilmiş miktarı olan satırları basar:
    /// neyin iptal edildiği + nedeni + kullanıcı + saat + fiş no.
    /// </summary>
    public static IReadOnlyList<PrintLine> BuildVoid(
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        string reason,
        string actorName,
        DateTime atUtc,
        int widthChars = 42)
    {
        // BuildVoid takes a plain width rather than a template, so its layout cannot be changed by
        // a template designer.
        var kagit = ReceiptTemplate.Normalize(widthChars);
        // For a table name "5" this gives "MASA: 5"; a service-type header from SaleOrderLabels is
        // used unchanged.
        var konum = Konum(ticket, tableName);
        
        var lines = new List<PrintLine>
        {
            new("İPTAL", PrintAlign.Center, Bold: true, DoubleHeight: true),
            new(konum == BosKonum ? "MASA: PAKET / TEZGAH" : konum, PrintAlign.Left),
            new("Fiş No: " + ticket.Number, PrintAlign.Left),
            new("Saat: " + atUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr), PrintAlign.Left),
            new("Kullanıcı: " + (actorName ?? "Bilinmiyor"), PrintAlign.Left),
            new("Neden: " + reason, PrintAlign.Left),
            new(new string('-', kagit), PrintAlign.Left),
        };
        // Items with no cancelled quantity are skipped, and the rest print in LineNumber order
        // using VoidedQuantity, not Quantity.
        foreach (var item in items.Where(x => x.VoidedQuantity > 0).OrderBy(x => x.LineNumber))
        {
            lines.Add(new PrintLine(
                Adet(item.VoidedQuantity) + " x " + item.ProductNameSnapshot,
                PrintAlign.Left,
                Bold: true));
            if (!string.IsNullOrWhiteSpace(item.ModifiersText))
                lines.Add(new PrintLine("  + " + item.ModifiersText, PrintAlign.Left));
        }

        EkleMaliUyari(lines, kagit);
        return lines;
    }

    /// <summary>Masa/konum satırı: KitchenTicket'ta doğrudan string masa adı olmadığı için
    /// çağıran bunu hesaplayıp geçirir; masa adı da masa bağlantısı da yoksa servis tipine
    /// göre başlık üretilir.</summary>
    private static string Konum(KitchenTicket ticket, string? tableName)
    {
        // A header is built from the service type and order number only when both the name and the
        // TableId are missing.
        if (string.IsNullOrWhiteSpace(tableName) && !ticket.TableId.HasValue)
            tableName = SaleOrderLabels.KitchenHeader(ticket.ServiceType, ticket.OrderNo);
        if (!string.IsNullOrWhiteSpace(tableName))
            return SaleOrderLabels.IsKitchenHeader(tableName) ? tableName : "MASA: " + tableName;
        return BosKonum;
    }

    private static void Ekle(List<PrintLine> lines, ReceiptBlock block,
        KitchenTicket ticket, IReadOnlyList<KitchenTicketItem> items, string? tableName, int kagit)
    {
        // The indent is normalized against the paper width, and genislik is the space left after
        // it, so each truncated or wrapped text plus its indent fits within the paper width.
        var indent = ReceiptTemplate.NormalizeIndent(block.Indent, kagit);
        var genislik = kagit - indent;

        switch (block.Type)
        {
            case ReceiptBlockType.KitchenHeader:
                lines.Add(Satir(block, Kirp(string.IsNullOrWhiteSpace(block.Value) ? "MUTFAK" : block.Value, genislik), indent));
                break;
            case ReceiptBlockType.TableName:
                lines.Add(Satir(block, Kirp(Konum(ticket, tableName), genislik), indent));
                break;
            case ReceiptBlockType.TicketNumber:
                lines.Add(Satir(block, Kirp("Fis No : " + ticket.Number, genislik), indent));
                // A ticket with a CourseNo gets a second line here, with the same block styling as
                // the ticket number line.
                if (ticket.CourseNo is { } kurs) lines.Add(Satir(block, Kirp($"Tur    : {kurs}", genislik), indent));
                break;
            case ReceiptBlockType.TicketTime:
                lines.Add(Satir(block, Kirp("Saat   : " + ticket.OpenedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr), genislik), indent));
                break;
            case ReceiptBlockType.Station:
                // The station line is omitted for an empty station and for "main".
                if (!string.IsNullOrWhiteSpace(ticket.Station) && ticket.Station != "main")
                    lines.Add(Satir(block, Kirp("Istasyon: " + ticket.Station, genislik), indent));
                break;
            case ReceiptBlockType.KitchenItems:
                foreach (var it in items.OrderBy(i => i.LineNumber))
                {
                    // The product line is cut to genislik, while modifiers, seat and note are
                    // wrapped in full by AppendNote.
                    lines.Add(Satir(block, Kirp(Adet(it.Quantity) + " x " + it.ProductNameSnapshot, genislik), indent));
                    if (!string.IsNullOrWhiteSpace(it.ModifiersText))
                        AppendNote(lines, block, "  + " + it.ModifiersText, genislik, indent);
                    if (it.SeatNo is { } koltuk) AppendNote(lines, block, $"  Koltuk: {koltuk}", genislik, indent);
                    if (!string.IsNullOrWhiteSpace(it.Note)) AppendNote(lines, block, "  NOT: " + it.Note, genislik, indent);
                }
                break;
            case ReceiptBlockType.TicketNote:
                if (!string.IsNullOrWhiteSpace(ticket.Note))
                {
                    lines.Add(Satir(block, Kirp("NOT:", genislik), indent));
                    AppendNote(lines, block, ticket.Note!, genislik, indent);
                }
                break;
            case ReceiptBlockType.Text:
                if (!string.IsNullOrWhiteSpace(block.Value))
                    lines.Add(Satir(block, Kirp(block.Value!, genislik), indent));
                break;
            case ReceiptBlockType.Separator:
                // Only the first character of the block value is used; "=*" draws a row of '='.
                // The separator is always left-aligned and plain, whatever the block's styling.
                var ayirac = string.IsNullOrEmpty(block.Value) ? '-' : block.Value![0];
                lines.Add(new PrintLine(Bosluk(indent) + new string(ayirac, genislik), PrintAlign.Left));
                break;
            // Footer / barkod / QR blokları mutfak fişinde basılmaz.
            case ReceiptBlockType.Footer:
            case ReceiptBlockType.Barcode:
            case ReceiptBlockType.QrCode:
            default:
                break;
        }
    }

    /// <summary>
    /// Removes carriage returns, splits on line feeds and slices each paragraph into pieces of
    /// width characters; with a width of 10, "abcdefghijklmno" prints as "abcdefghij" and "klmno".
    /// An empty paragraph yields no line, and the "  + " style prefix appears only on the first
    /// piece.
    /// </summary>
    private static void AppendNote(List<PrintLine> lines, ReceiptBlock block, string note, int width, int indent)
    {
        // Uzun notu satırlara kırarak tamamını basar.
        foreach (var paragraf in note.Replace("\r", "").Split('\n'))
            for (var i = 0; i < paragraf.Length; i += width)
                lines.Add(Satir(block, paragraf.Substring(i, Math.Min(width, paragraf.Length - i)), indent));
    }

    /// <summary>
    /// Adds the indent as spaces and copies the block's alignment, bold and double-height settings
    /// onto the line.
    /// </summary>
    private static PrintLine Satir(ReceiptBlock block, string text, int indent)
        => new(Bosluk(indent) + text, block.Align, block.Bold, block.DoubleHeight);

    private static string Bosluk(int n) => n <= 0 ? string.Empty : new string(' ', n);

    /// <summary>
    /// Truncates without an ellipsis; text at or under max characters is returned unchanged.
    /// </summary>
    private static string Kirp(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Adet: tam sayıysa "2", değilse "0,5" (kullanıcının gerçek ondalık girişi).</summary>
    private static string Adet(decimal v) => v.ToString("0.###", Tr);
}
