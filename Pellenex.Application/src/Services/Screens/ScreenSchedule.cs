using System.Globalization;

namespace Pellenex.Application.Services.Screens;

/// <summary>Ekranın o an yayında olup olmadığı. DB'ye gitmez.</summary>
public static class ScreenSchedule
{
    /// <summary>Yayında mı? El ile enabled olmalıdır; açıksa ayrıca bugün tarih aralığında ve (varsa)
    /// günün saat aralığında olmalıdır. Saat aralığı gece yarısını aşabilir; o durumda gece yarısından
    /// sonraki kısım bir önceki günün tarih aralığına göre değerlendirilir. <paramref name="localNow"/>
    /// ekranın ŞUBE-YEREL "şimdi"sidir.</summary>
    public static bool IsActive(bool enabled, string? startDate, string? endDate, string? startTime, string? endTime, DateTime localNow)
    {
        var day = localNow.Date;
        var now = localNow.TimeOfDay;
        if (!enabled) return false;
        // A missing or unparseable date leaves that side of the range open.
        bool InDates(DateTime d)
            => (Date(startDate) is not { } s || d >= s) && (Date(endDate) is not { } e || d <= e);
        // Missing or unparseable times, or equal start and end, mean no daily window, so only the
        // dates count.
        if (Time(startTime) is not { } from || Time(endTime) is not { } to || from == to)
            return InDates(day);
        // For an overnight window like 22:00–02:00, 01:00 on the 11th is checked against the
        // 10th's date range, so a range ending on the 10th still shows until 02:00. The end time
        // is exclusive.
        return from < to ? now >= from && now < to && InDates(day)
            : now >= from ? InDates(day)
            : now < to && InDates(day.AddDays(-1));
    }

    public static DateTime? Date(string? s) => s is not null
        && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.Date : null;

    public static TimeSpan? Time(string? s) => s is not null
        && TimeSpan.TryParseExact(s, "hh\\:mm", CultureInfo.InvariantCulture, out var t) ? t : null;

    /// <summary>Boş alan geçerlidir (sınırsız); dolu ise biçime uymalı.</summary>
    public static bool IsValidDate(string? s) => s is null || Date(s) is not null;
    public static bool IsValidTime(string? s) => s is null || Time(s) is not null;
}
