using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Süreli fiyat kuralının "şu an geçerli mi?" kararı ve indirimli fiyat hesabı.
///
/// Pencere gün bazındadır ve geceyi geçebilir (Cuma 22:00-04:00 → start 1320, end 240);
/// o zaman pencere iki güne yayılır. Başlangıç dakikası dahil, bitiş hariç.
/// </summary>
public static class TimedPriceRuleMatcher
{
    /// <summary>TimedPriceRule.RuleScope değerleri.</summary>
    public const string ProductScope = "Product", CategoryScope = "Category";

    /// <summary>Gün ve saat işletmenin saat dilimiyle karşılaştırılır: İstanbul saati,
    /// sunucunun UTC saati değil. Önce IANA, olmazsa Windows kimliği.</summary>
    public static readonly TimeZoneInfo Zone = ResolveZone();

    public static DateTime ToLocal(DateTime utc)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);

    /// <summary>0=Pazartesi; gün maskesinde bit 0 Pazartesidir.</summary>
    public static int DayIndex(DateTime local) => ((int)local.DayOfWeek + 6) % 7;

    /// <summary>Kuralın (utc anı için) aktif olup olmadığı. Devre dışı/silinmiş → pasif.</summary>
    public static bool IsActiveAt(TimedPriceRule rule, DateTime utc)
    {
        if (!rule.IsActive || rule.IsDeleted)
            return false;
        return IsActiveAtLocal(rule.DaysMask, rule.StartMinute, rule.EndMinute, ToLocal(utc));
    }

    /// <summary>Yerel zamanı verilmiş sürüm. Testler "şu an" yerine bilinen bir
    /// an geçirir.</summary>
    public static bool IsActiveAtLocal(int daysMask, int startMinute, int endMinute, DateTime local)
    {
        bool Has(int d) => (daysMask & (1 << d)) != 0;

        var day = DayIndex(local);
        // Seconds are ignored, so 21:59:59 still counts as minute 1319.
        int minute = local.Hour * 60 + local.Minute;

        // When start equals end, the overnight branch handles it, and the window lasts 24 hours
        // from start.
        if (startMinute < endMinute)
            return Has(day) && minute >= startMinute && minute < endMinute;

        // Gece yarısını geçen pencere: akşam bölümü aynı gün, sabaha taşan kısım bir
        // önceki günün seçimine bakar.
        var prevDay = (day + 6) % 7;
        // Example: the rule is Friday 22:00-04:00 and the time is Saturday 02:30. Minute 150 < 240
        // and the previous day, Friday, is selected, so the rule is active.
        return (Has(day) && minute >= startMinute) || (Has(prevDay) && minute < endMinute);
    }

    /// <summary>Yüzde indirimini uygular; sonuç iki haneye yuvarlanır.</summary>
    public static decimal ApplyPercent(decimal basePrice, decimal percent)
        => Math.Round(basePrice * (1m - percent / 100m), 2, MidpointRounding.AwayFromZero);

    private static TimeZoneInfo ResolveZone()
    {
        // IANA id first, then the Windows id. A missing or invalid zone only moves on to the next
        // id.
        foreach (var id in new[] { "Europe/Istanbul", "Turkey Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }

        // Hiçbiri bulunamazsa sabit UTC+3.
        return TimeZoneInfo.CreateCustomTimeZone("TR", TimeSpan.FromHours(3), "Türkiye", "Türkiye");
    }
}
