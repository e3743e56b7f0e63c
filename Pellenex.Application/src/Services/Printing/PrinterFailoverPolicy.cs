using System.Globalization;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Domain.Common;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Yazıcı failover kuralının TEK yeri. Asıl yazıcı ulaşılamadığında yedeklenebilir fiş
/// yedek yazıcıya gider, fişte asıl yazıcının adı NOT düşülür. Yedeklenebilir sınıflar
/// dışındaki fişler (ör. Ödeme/Nakit/Z) yedeğe YÖNLENDİRİLMEZ.
/// </summary>
public static class PrinterFailoverPolicy
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Yedeklenebilir fiş sınıfları — mutfak fişleri. Diğer sınıflar yedeklenmez.</summary>
    private static readonly HashSet<string> FailoverKinds = new(StringComparer.Ordinal)
    {
        "KitchenTicket",
        "KitchenVoid",
    };

    /// <summary>Yedeklenebilir mi (yedek TANIMLI SAYILMAZ — <see cref="IsUsableFallback"/>).</summary>
    public static bool CanFailover(string? kind) => kind is not null && FailoverKinds.Contains(kind);

    /// <summary>Yedek yazıcı kullanılabilir mi — asıl yazıcının tanımlı yedeği, kendisi değil,
    /// aynı kiracı, AYNI şube, aktif, silinmemiş.</summary>
    public static bool IsUsableFallback(Printer primary, Printer fallback)
    {
        // A null fallback returns false. Describe passes a possibly null lookup result here and
        // relies on this.
        return fallback is not null
            && primary.FallbackPrinterId == fallback.Id
            && fallback.Id != primary.Id
            && fallback.TenantId == primary.TenantId
            && fallback.BranchId == primary.BranchId
            && fallback.IsActive
            && !fallback.IsDeleted;
    }

    /// <summary>Kural atama doğrulaması (yönetim kuralı). Dönüş: hata mesajı veya null.</summary>
    public static string? ValidateFallback(Printer printer, Guid? fallbackId, Printer? fallback,
        IReadOnlyList<Printer> branchPrinters)
    {
        // A null id clears the fallback and is always allowed. The self check runs before the
        // lookup, so it applies even when the lookup found nothing.
        if (fallbackId is null) return null;
        if (fallbackId == printer.Id) return "Yazıcı kendisinin yedeği olamaz.";
        if (fallback is null || fallback.IsDeleted) return "Yedek yazıcı bulunamadı.";
        if (fallback.TenantId != printer.TenantId || fallback.BranchId != printer.BranchId)
            return "Yedek yazıcı aynı şubede olmalı.";
        if (!fallback.IsActive) return "Pasif yazıcı yedek olarak seçilemez.";
        // Tek adım zincir: yedeğin kendi yedeği olamaz
        // VE bu yazıcı başkasının yedeği olamaz (X → Y → Z yasak).
        if (fallback.FallbackPrinterId is not null)
            return $"{fallback.Name} yazıcısının kendi yedeği var; yedek zinciri tek adım olabilir.";
        // The printer itself and deleted printers are skipped, so only live printers that use this
        // one as their fallback block the assignment.
        var asYedek = branchPrinters.FirstOrDefault(p =>
            p.Id != printer.Id && !p.IsDeleted && p.FallbackPrinterId == printer.Id);
        if (asYedek is not null)
            return $"Bu yazıcı {asYedek.Name} için yedek; yedek yazıcıya ayrıca yedek tanımlanamaz.";
        return null;
    }

    /// <summary>Yedeğe yönlendirme: PrinterId yedek yazıcı olur, asıl yazıcı
    /// FallbackFromPrinterId'ye, not payload'a yazılır.</summary>
    public static void Redirect(PrintJob job, Printer primary, Printer fallback)
    {
        job.FallbackFromPrinterId = primary.Id;
        job.PrinterId = fallback.Id;
        // The notice uses the fallback's width because that is the printer that will print it.
        job.Payload = WithFallbackNotice(job.Payload, primary.Name, fallback.WidthChars);
    }

    /// <summary>Yedek fişinin başına "asıl yazıcı ulaşılamadı" notu ve ayırıcı çizgi ekler.</summary>
    public static byte[] WithFallbackNotice(byte[] payload, string primaryName, int widthChars)
    {
        // Normalizing the width keeps the dash separator the same width as the rest of the
        // receipt.
        widthChars = ReceiptTemplate.Normalize(widthChars);
        var notice = EscPosEncoder.Encode(
        [
            new PrintLine(FallbackNoticeText(primaryName), PrintAlign.Center, true, false, null),
            new PrintLine(new string('-', widthChars), PrintAlign.Left, false, false, null),
        ], new EscPosOptions(13, 0, false));
        // The notice comes before the original bytes, and the payload itself is left unchanged.
        var combined = new byte[notice.Length + payload.Length];
        notice.CopyTo(combined, 0);
        payload.CopyTo(combined, notice.Length);
        return combined;
    }

    /// <summary>Not metni — denetim/UI tek kaynaktan okusun.</summary>
    public static string FallbackNoticeText(string primaryName)
    {
        // Turkish culture is used so that 'i' uppercases to 'İ' and the printer name reads
        // correctly.
        return $"ASIL YAZICI: {primaryName.Trim().ToUpper(Tr)} ULAŞILAMADI";
    }

    /// <summary>UI/API için görünüm. Okuma AĞ İŞİ YAPMAZ — yalnızca süreç içi sağlık
    /// kaydından okur.</summary>
    public static PrinterHealthView Describe(Printer printer, IReadOnlyList<Printer> branchPrinters,
        PrinterHealthRegistry health)
    {
        var fallback = printer.FallbackPrinterId is { } fid
            ? branchPrinters.FirstOrDefault(p => p.Id == fid) : null;
        var fallbackOk = IsUsableFallback(printer, fallback!);
        var entry = health.Get(printer.Id);
        // An inactive printer, or one with no down entry, reports Online whatever its fallback
        // state is.
        if (entry is null || !entry.IsDown || !printer.IsActive)
            return new(printer.Id, printer.Name, "Online", printer.FallbackPrinterId, fallback?.Name, null, null, null);
        // The fallback's own health is checked too. If both printers are down, the view falls
        // through to Error.
        if (fallbackOk && !health.IsDown(fallback!.Id))
            return new(printer.Id, printer.Name, "Failover", fallback.Id, fallback.Name,
                $"{printer.Name} yanıt vermiyor, işler yedek yazıcıya ({fallback.Name}) gidiyor.",
                entry.DownSinceUtc, entry.LastError);
        var why = fallbackOk
            ? $"{printer.Name} ve yedeği {fallback!.Name} yanıt vermiyor, fişler basılamıyor."
            : $"{printer.Name} yanıt vermiyor, yedek yazıcı tanımlı değil.";
        return new(printer.Id, printer.Name, "Error", printer.FallbackPrinterId, fallback?.Name,
            why, entry.DownSinceUtc, entry.LastError);
    }
}
