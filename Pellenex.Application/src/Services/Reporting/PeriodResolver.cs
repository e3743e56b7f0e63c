using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>Çözülmüş yerel tarih aralığı: <c>[StartUtc, EndUtc)</c> ve bir önceki dönem.</summary>
public readonly record struct PeriodRange(DateTime StartUtc, DateTime EndUtc, DateTime PrevStartUtc, DateTime PrevEndUtc, string TimezoneId);

/// <summary>
/// From/To (yerel tarih) + iş gününü başlatan saat ayarı → UTC aralığı çözücü.
/// Bugün ve Dün aynı mekanizmadır (To = From): iş günü saatten başlar, bir sonraki iş gününün başlangıcında biter.
/// </summary>
public static class PeriodResolver
{
    /// <summary>
    /// 1439 is 23:59, the last minute a business day may start.
    /// </summary>
    public const int MaxBusinessDayStartMinutes = 23 * 60 + 59;

    public static Result<PeriodRange> Resolve(DateOnly fromLocal, DateOnly toLocal, string? timezoneId)
    {
        // A start setting of 0 means business days begin at local midnight.
        return Resolve(fromLocal, toLocal, timezoneId, 0);
    }

    /// <summary>Ayar değerini (0..1439) zaman dilimi dönüşümleri için <c>[-720, 720)</c> offset'e çevirir.</summary>
    public static int ToOffsetMinutes(int settingMinutes)
    {
        // 180 (03:00) stays 180. 1320 (22:00) becomes −120, so that day starts at 22:00 on the
        // previous calendar date.
        return settingMinutes < 720 ? settingMinutes : settingMinutes - 24 * 60;
    }

    public static Result<PeriodRange> Resolve(DateOnly fromLocal, DateOnly toLocal, string? timezoneId, int businessDayStartMinutes)
    {
        if (toLocal < fromLocal)
        {
            return Result.Failure<PeriodRange>(Error.Validation("Bitiş tarihi başlangıçtan önce olamaz."));
        }

        if (businessDayStartMinutes is < 0 or > MaxBusinessDayStartMinutes)
        {
            return Result.Failure<PeriodRange>(Error.Validation($"Geçersiz iş günü başlangıcı: {businessDayStartMinutes} dk"));
        }

        var tzResult = FindTimeZone(timezoneId);
        if (tzResult.IsFailure)
        {
            return Result.Failure<PeriodRange>(tzResult.Error);
        }

        var tz = tzResult.Value;
        var start = BusinessDayStartUtc(fromLocal, tz, businessDayStartMinutes);
        // The end is exclusive: the start of the business day after toLocal. With From = To = D
        // and 03:00, the range is [D 03:00, D+1 03:00).
        var end = BusinessDayStartUtc(toLocal.AddDays(1), tz, businessDayStartMinutes);

        // Aynı uzunlukta, hemen öncesindeki dönem.
        int dayCount = toLocal.DayNumber - fromLocal.DayNumber + 1;
        var prevEnd = start;
        // From the 1st to the 7th gives dayCount 7, so the previous period starts seven days
        // earlier and ends exactly at start.
        var prevStart = BusinessDayStartUtc(fromLocal.AddDays(-dayCount), tz, businessDayStartMinutes);

        return Result.Success(new PeriodRange(start, end, prevStart, prevEnd, tz.Id));
    }

    public static Result<TimeZoneInfo> FindTimeZone(string? timezoneId)
    {
        try
        {
            // A null or blank id falls back to Europe/Istanbul.
            return Result.Success(TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timezoneId) ? "Europe/Istanbul" : timezoneId));
        }
        catch (TimeZoneNotFoundException)
        {
            return Result.Failure<TimeZoneInfo>(Error.Validation("Geçersiz saat dilimi: " + timezoneId));
        }
        catch (InvalidTimeZoneException)
        {
            return Result.Failure<TimeZoneInfo>(Error.Validation("Geçersiz saat dilimi: " + timezoneId));
        }
    }

    /// <summary>İş gününün UTC başlangıcı: verilen yerel tarih + ayarlı saat (spring-forward geçerdse sonraki geçerli saat).</summary>
    public static DateTime BusinessDayStartUtc(DateOnly businessDate, TimeZoneInfo tz, int businessDayStartMinutes)
    {
        var local = DateTime.SpecifyKind(businessDate.ToDateTime(TimeOnly.MinValue).AddMinutes(ToOffsetMinutes(businessDayStartMinutes)), DateTimeKind.Unspecified);
        int guard = 0;
        // Skips a spring-forward gap one minute at a time, for at most 180 steps. ConvertTimeToUtc
        // throws on a time that is still invalid.
        while (tz.IsInvalidTime(local) && guard++ < 180)
        {
            local = local.AddMinutes(1);
        }

        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(local, tz), DateTimeKind.Utc);
    }

    /// <summary>Bir UTC anının ait olduğu YEREL TİCARİ gün (iş günü saatten sonra başlar).</summary>
    public static DateOnly BusinessDateOf(DateTime utc, TimeZoneInfo tz, int businessDayStartMinutes)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);
        // Inverse of BusinessDayStartUtc. With a 22:00 start, local D 23:00 shifts to D+1 01:00
        // and belongs to business day D+1.
        return DateOnly.FromDateTime(local.AddMinutes(-ToOffsetMinutes(businessDayStartMinutes)));
    }
}
