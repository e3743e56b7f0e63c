using Pellenex.Domain.Common;
using Pellenex.Domain.Reservations;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Reservations;

/// <summary>
/// No-show kuralları (saf, durumsuz). Manuel ve otomatik (scheduler) yol aynı eşiği kullanır ve test edilebilir.
/// </summary>
public static class ReservationNoShowRules
{
    /// <summary>
    /// Rezervasyon no-show eşiği (dk) için varsayılan değer — otomatik tarayıcının bekleme süresi.
    /// </summary>
    public const int DefaultGraceMinutes = 30;

    /// <summary>Elle işaretleme: başlangıç zamanı geldiyse ya da geçtiyse.</summary>
    public static bool CanMarkManually(DateTime startsAtUtc, DateTime nowUtc) => nowUtc >= startsAtUtc;

    /// <summary>Otomatik tarayıcı eşiği: scheduler periyodundan bağımsız deterministik test için şu-an parametre olur.</summary>
    public static DateTime AutoCutoff(DateTime nowUtc, int graceMinutes)
        => nowUtc.AddMinutes(-Math.Max(0, graceMinutes));

    /// <summary>Otomatik no-show yalnız planlı + başlangıcı eşiğin gerisinde kalanlar için (iptal/geldi/no-show'a dokunma).</summary>
    public static bool IsAutoNoShowDue(ReservationStatus status, DateTime startsAtUtc, DateTime nowUtc, int graceMinutes)
        => status == ReservationStatus.Booked && startsAtUtc < AutoCutoff(nowUtc, graceMinutes);

    /// <summary>Durum geçişi + kapanma zamanı damgası — manuel ve otomatik yol bunun üstünden geçer (tek yer damga).</summary>
    public static void Close(Reservation reservation, ReservationStatus status, Guid? actorUserId, DateTime nowUtc)
    {
        // The current status is not checked here. Callers decide eligibility, e.g. IsAutoNoShowDue
        // accepts only Booked.
        reservation.Status = status;
        // IsExpired counts retention from this stamp. A booking closed without it never becomes an
        // erasure candidate.
        reservation.ClosedAtUtc = nowUtc;
        reservation.UpdatedBy = actorUserId;
    }
}

/// <summary>
/// Rezervasyon PII'ının tek doğruluk kaynağı: rol kapısı, telefon maskeleme, baş harfe indirme ve saklama süresi.
/// </summary>
public static class ReservationPii
{
    /// <summary>PII (ad/telefon) yalnız Admin/Manager/Cashier'a.</summary>
    public static bool CanSeeContact(UserRole? role) => role is UserRole.Admin or UserRole.Manager or UserRole.Cashier;

    /// <summary>Maskeleme tek doğruluk kaynağından gelir: <c>SaleOrderLabels</c>.</summary>
    public static string? MaskPhone(string? phone) => Sales.SaleOrderLabels.MaskPhone(phone);

    /// <summary>"Mehmet Kaya" → "M. K." — her parçanın yalnız ilk harfi büyük harfle ve "." ile kalır, parçalar boşlukla
    /// birleşir. Tek parçalı isim → ilk karakter + ".". Boş/null → null.</summary>
    public static string? Initials(string? name)
    {
        // Whitespace-only names also return null, so ErasedName shows "?" for them.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Splits on spaces only; trimming and dropping empty entries make double spaces harmless
        // and guarantee each part has a first character. Turkish casing maps "i" to "İ", so "ilker
        // kaya" becomes "İ. K.".
        return string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => char.ToUpper(p[0], System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + "."));
    }

    /// <summary>Anonimleştirilmiş misafirin gösterilen adı.</summary>
    public static string ErasedName(string? name) => Initials(name) ?? "?";

    /// <summary>Saklama eşiği: şu andan N gün öncesi.</summary>
    public static DateTime RetentionCutoff(DateTime nowUtc, int retentionDays) => nowUtc.AddDays(-Math.Max(0, retentionDays));

    /// <summary>İmha adayı mı: kapalı + saklama süresi dolmuş + henüz imha edilmemiş.</summary>
    public static bool IsExpired(DateTime? closedAtUtc, DateTime? piiErasedAtUtc, DateTime nowUtc, int retentionDays)
        => closedAtUtc != null && piiErasedAtUtc == null && closedAtUtc <= RetentionCutoff(nowUtc, retentionDays);
}
