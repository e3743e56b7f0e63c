/*
 * PeriodResolver turns local business dates into UTC ranges. A business day runs from a set start
 * minute to the same minute of the next day. A range of several days is compared with an equally
 * long range that ends where it starts. A sale's UTC instant maps back to the business day its
 * local time falls in. Istanbul sits at UTC+3 with no daylight saving, so each expected UTC
 * instant is the local one less three hours.
 */
using Pellenex.Application.Services.Reporting;
using Xunit;

namespace Pellenex.Tests.Application;

public class PeriodResolverTests
{
    private static readonly TimeZoneInfo Istanbul = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");

    /// <summary>
    /// Marks the parsed value as UTC without shifting its clock time, so expected instants read as
    /// the UTC values written.
    /// </summary>
    private static DateTime Utc(string s) => DateTime.SpecifyKind(DateTime.Parse(s), DateTimeKind.Utc);

    [Theory]
    [InlineData(180, "2024-03-10T00:00:00")]  // 03:00: the day starts after midnight on its own date
    [InlineData(1320, "2024-03-09T19:00:00")] // 22:00: the day starts the evening before
    public void A_business_day_runs_from_its_start_hour_to_the_next_days(int startMinutes, string startUtc)
    {
        var day = new DateOnly(2024, 3, 10);
        // With start minute 1320 (22:00), the day begins at 22:00 local the evening before, which
        // is 19:00 UTC. It ends a day later. The previous period is the 24 hours that end at its
        // start.
        var p = PeriodResolver.Resolve(day, day, "Europe/Istanbul", startMinutes).Value;

        Assert.Equal(Utc(startUtc), p.StartUtc);
        Assert.Equal(Utc(startUtc).AddDays(1), p.EndUtc);
        Assert.Equal((Utc(startUtc).AddDays(-1), p.StartUtc), (p.PrevStartUtc, p.PrevEndUtc));
    }

    [Fact]
    public void A_month_compares_with_the_same_number_of_days_just_before_it()
    {
        // A null zone is expected to fall back to Europe/Istanbul, and start minute 0 makes each
        // day begin at local midnight, 21:00 UTC the calendar day before. The 29-day leap February
        // is then compared with the 29 days just before it, so the previous period starts 29 days
        // earlier at 21:00 UTC.
        var p = PeriodResolver.Resolve(new DateOnly(2024, 2, 1), new DateOnly(2024, 2, 29), null, 0).Value;

        Assert.Equal(Utc("2024-01-31T21:00:00"), p.StartUtc);
        Assert.Equal(Utc("2024-02-29T21:00:00"), p.EndUtc);
        Assert.Equal(Utc("2024-01-02T21:00:00"), p.PrevStartUtc);
        Assert.Equal("Europe/Istanbul", p.TimezoneId);
    }

    /// <summary>
    /// BusinessDateOf adds three hours and compares the local clock with the start minute. 20:00
    /// UTC is 23:00 local, past a 22:00 start, so the sale counts toward the next date, here also
    /// the next month. 00:30 UTC is 03:30 local, before a 04:00 start, so it still belongs to the
    /// date before.
    /// </summary>
    [Theory]
    [InlineData("2024-02-29T20:00:00", 1320, "2024-03-01")] // 23:00 local after a 22:00 start: next day, next month
    [InlineData("2024-03-01T00:30:00", 240, "2024-02-29")]  // 03:30 local before a 04:00 start: still the day before
    public void A_sale_belongs_to_the_business_day_its_local_time_falls_in(string utc, int startMinutes, string date)
        => Assert.Equal(DateOnly.Parse(date), PeriodResolver.BusinessDateOf(Utc(utc), Istanbul, startMinutes));

    [Fact]
    public void A_start_in_the_spring_forward_gap_moves_to_the_first_valid_minute()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // Start minute 150 is 02:30, which does not exist locally on the night Berlin moves to
        // summer time. The expected start is 03:00 local, the first valid minute, which is 01:00
        // UTC at UTC+2.
        Assert.Equal(Utc("2024-03-31T01:00:00"), PeriodResolver.BusinessDayStartUtc(new DateOnly(2024, 3, 31), berlin, 150));
    }

    /// <summary>
    /// The first row has its end date before its start date. The second uses start minute 1440, one
    /// past the last valid minute of a day, which is 1439.
    /// </summary>
    [Theory]
    [InlineData(10, 9, 0)]
    [InlineData(10, 10, 1440)]
    public void Reversed_dates_and_start_minutes_past_23_59_are_refused(int fromDay, int toDay, int startMinutes)
        => Assert.True(PeriodResolver.Resolve(new DateOnly(2024, 3, fromDay), new DateOnly(2024, 3, toDay), null, startMinutes).IsFailure);
}
