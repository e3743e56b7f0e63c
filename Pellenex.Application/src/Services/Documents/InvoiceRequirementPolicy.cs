using Pellenex.Application.Abstractions.Documents;

namespace Pellenex.Application.Services.Documents;

/// <summary>
/// Fatura zorunluluğu kuralı — saf, hesapsız, I/O'suz. Fatura haddini uygular;
/// VKN/TCKN'li alıcıda ya da had üstünde üretilen belge Fatura olur (E-Arşiv ya da E-Fatura).
///
/// <para>Hadler: <c>9.900 TL</c> (2026 öncesi) / <c>12.000 TL</c> (2026 ve sonrası),
/// Kaynak: gib.gov.tr Mükellefiyetler. Yıllık güncelleme yapılırken sadece
/// <see cref="ResolveThreshold"/> dönüş değerleri değiştirilir.</para>
/// </summary>
public static class InvoiceRequirementPolicy
{
    /// <summary>2025'in tamamı için e-Arşiv/e-Fatura zorunluluk hadi.</summary>
    public static readonly decimal ThresholdTry2025 = 9_900m;

    /// <summary>2026 için e-Arşiv/e-Fatura zorunluluk hadi.</summary>
    public static readonly decimal ThresholdTry2026 = 12_000m;

    /// <summary>"Hangi yılın kuralı geçerli" denetiminde kullanılan saat dilimi — Türkiye.</summary>
    private static readonly TimeZoneInfo TurkeyTimeZone = ResolveTurkeyTimeZone();

    /// <summary>
    /// Belge tarihinin yılına göre zorunluluk hadini belirler;
    /// <c>documentDateUtc</c> genelde <c>Sale.ClosedAtUtc</c>'tan gelir.
    /// </summary>
    /// <remarks>
    /// Karşılaştırma, belgenin <see cref="TurkeyTimeZone"/>'daki takvim günü üzerinden;
    /// Sunucu UTC'de olsa bile "hangi yılın kuralı" doğru hesaplanır.
    /// </remarks>
    public static decimal ResolveThreshold(DateTime documentDateUtc)
    {
        // SpecifyKind relabels the value as UTC without shifting it. ConvertTimeFromUtc throws for
        // a Local-kind value, so a Local or Unspecified input is read as UTC.
        var utc = DateTime.SpecifyKind(documentDateUtc, DateTimeKind.Utc);
        // The year is taken from the Turkish calendar day, not the UTC one. For example,
        // 2025-12-31 22:30 UTC is 2026-01-01 01:30 in Istanbul (UTC+3), so it gets 12,000.
        var localYear = TimeZoneInfo.ConvertTimeFromUtc(utc, TurkeyTimeZone).Year;
        return localYear < 2026 ? ThresholdTry2025 : ThresholdTry2026;
    }

    /// <summary>Linux'ta <c>Europe/Istanbul</c>, Windows'ta <c>Turkey Standard Time</c>.</summary>
    private static TimeZoneInfo ResolveTurkeyTimeZone()
    {
        // Tries the IANA id first and the Windows id second. If neither exists, the exception
        // escapes the static initializer and the whole class fails to load.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        }
    }

    /// <summary>
    /// Asıl kural. Sonuç:
    /// <list type="bullet">
    ///   <item>Alıcı VKN/TCKN → <see cref="FiscalDocumentType.Invoice"/>.</item>
    ///   <item><c>grandTotal</c> had altı veya eşit + VKN'siz → <see cref="FiscalDocumentType.Receipt"/> (klasik fiş yeterli).</item>
    ///   <item>Had üstü → <see cref="FiscalDocumentType.Invoice"/> (E-Arşiv ya da E-Fatura).</item>
    /// </list>
    /// </summary>
    /// <param name="grandTotal">Belge toplamı (KDV dahil).</param>
    /// <param name="customerHasTaxId">Alıcının VKN/TCKN'i varsa <c>true</c>.</param>
    /// <param name="documentDateUtc">Hangi yılın kuralı geçerli — bkz. <see cref="ResolveThreshold"/>.</param>
    /// <param name="thresholdTry">Test için had override'ı; <c>null</c> ise <see cref="ResolveThreshold"/>.</param>
    public static FiscalDocumentType Evaluate(
        decimal grandTotal,
        bool customerHasTaxId,
        DateTime documentDateUtc,
        decimal? thresholdTry = null)
    {
        // A customer tax ID forces an invoice whatever the amount, so the threshold is never
        // looked up.
        if (customerHasTaxId)
        {
            return FiscalDocumentType.Invoice;
        }

        var th = thresholdTry ?? ResolveThreshold(documentDateUtc);
        // Strictly greater than: a 9,900 total in 2025 stays a Receipt, and 9,900.01 becomes an
        // Invoice.
        return grandTotal > th ? FiscalDocumentType.Invoice : FiscalDocumentType.Receipt;
    }
}
