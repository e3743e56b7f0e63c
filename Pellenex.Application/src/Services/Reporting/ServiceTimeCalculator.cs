using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Per-duration extractor for one served item; null when either endpoint
/// is missing (terminal marks are nullable by design).
/// </summary>
public static class ServiceTimeCalculator
{
    /// <summary>Max products in the Ürüne göre list; the rest are left out.</summary>
    public const int ProductLimit = 20;

    /// <summary>Queue wait: fired → Preparing start. FiredAt is required, so only StartedAt can be null here.</summary>
    public static double? Queue(ServiceItemTimingRow r) => DurationStats.Minutes(r.FiredAtUtc, r.StartedAtUtc);

    /// <summary>Prep: Preparing start → Ready. The kitchen's own definition — used at every granularity.</summary>
    public static double? Prep(ServiceItemTimingRow r) => DurationStats.Minutes(r.StartedAtUtc, r.ReadyAtUtc);

    /// <summary>
    /// Service wait: Ready → handed off (pick-up, falling back to the
    /// no-pickup OnlyKitchen delivery mark). Excludes the
    /// stage-1 hold entirely, by definition.
    /// </summary>
    public static double? ServiceWait(ServiceItemTimingRow r) => DurationStats.Minutes(r.ReadyAtUtc, r.PickedUpAtUtc ?? r.DeliveredAtUtc);

    /// <summary>Total: fired → delivered. The delivery mark is nullable, so this can be null.</summary>
    public static double? Total(ServiceItemTimingRow r) => DurationStats.Minutes(r.FiredAtUtc, r.DeliveredAtUtc);

    /// <summary>
    /// Stage-1 hold — held → fired, kept OUT of <see cref="Total"/>.
    /// </summary>
    public static double? Hold(ServiceItemTimingRow r) => DurationStats.Minutes(r.HeldAtUtc, r.FiredAtUtc);

    /// <summary>
    /// Build one <see cref="ServiceStageStat"/>: only items with the
    /// measurable timestamp(s) for the stage count toward average/P50/P90.
    /// A stage is a per-item extractor, so any order subset works — that's
    /// how each can be scoped to its own eligible population.
    /// </summary>
    public static ServiceStageStat Stage(string stage, IReadOnlyCollection<ServiceItemTimingRow> eligible, Func<ServiceItemTimingRow, double?> measure)
    {
        // Items where the measure returns null are reported as the skipped count rather than
        // dropped silently.
        var values = eligible.Select(measure).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return new ServiceStageStat(
            stage,
            ServiceStages.Label(stage),
            values.Count,
            DurationStats.Average(values),
            DurationStats.Percentile(values, 0.5),
            DurationStats.Percentile(values, 0.9),
            eligible.Count - values.Count);
    }

    /// <summary>
    /// The duration-stage statistics (KDS Popülasyon): five stage cuts.
    /// Hold runs over its own cohort only; the other four share all items.
    /// These are measure-centric diagnostics and do NOT sum to anything.
    /// </summary>
    public static IReadOnlyList<ServiceStageStat> Stages(IReadOnlyCollection<ServiceItemTimingRow> items) =>
    [
        Stage("Hold", items.Where(i => i.HeldAtUtc is not null).ToList(), Hold),
        Stage("Queue", items, Queue),
        Stage("Prep", items, Prep),
        Stage("ServiceWait", items, ServiceWait),
        Stage("Total", items, Total),
    ];

    /// <summary>
    /// One breakdown (Platform / Grup / …) row — the same five stages over
    /// whichever slice of the items the caller grouped by.
    /// </summary>
    public static ServiceTimeBreakdownRow Breakdown(string key, string label, IReadOnlyCollection<ServiceItemTimingRow> items)
    {
        static List<double> Values(IEnumerable<ServiceItemTimingRow> rows, Func<ServiceItemTimingRow, double?> f) => rows.Select(f).Where(v => v.HasValue).Select(v => v!.Value).ToList();

        // The total durations are computed once and reused for both the average and the median.
        var total = Values(items, Total);
        return new ServiceTimeBreakdownRow(
            key,
            label,
            items.Count,
            DurationStats.Average(Values(items, Queue)),
            DurationStats.Average(Values(items, Prep)),
            DurationStats.Average(Values(items, ServiceWait)),
            DurationStats.Average(total),
            DurationStats.Percentile(total, 0.5));
    }

    /// <summary>
    /// Timestamps are stored as naive UTC, so mark the kind as UTC (without
    /// shifting the value) when the caller didn't.
    /// </summary>
    public static DateTime AsUtc(DateTime value) => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>Hour-of-day (0–23) of a UTC instant in the org timezone.</summary>
    public static int LocalHour(DateTime utc, TimeZoneInfo tz) => TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc), tz).Hour;

    /// <summary>Occupancy + group-size stats over a period's visits (KDS Masa süreleri).</summary>
    public static TableVisitStats Visits(IReadOnlyCollection<TableVisitTimingRow> visits)
    {
        // Open visits have no duration and are excluded here. They are still counted separately as
        // open in the result.
        var measurable = visits
            .Where(v => v.ClosedAtUtc.HasValue)
            .Select(v => (Visit: v, Minutes: DurationStats.Minutes(v.OpenedAtUtc, v.ClosedAtUtc)))
            .Where(x => x.Minutes.HasValue)
            .ToList();
        var minutes = measurable.Select(x => x.Minutes!.Value).ToList();

        var bySeats = measurable
            .GroupBy(x => x.Visit.GuestCount)
            .OrderBy(g => g.Key ?? int.MaxValue)
            .Select(g => new GuestCountSeatRow(
                g.Key,
                g.Key is { } n ? $"{n} kişi" : "Belirtilmemiş",
                g.Count(),
                DurationStats.Average(g.Select(x => x.Minutes!.Value).ToList())))
            .ToList();

        return new TableVisitStats(
            measurable.Count,
            visits.Count(v => v.ClosedAtUtc is null),
            DurationStats.Average(minutes),
            DurationStats.Percentile(minutes, 0.5),
            bySeats);
    }

    /// <summary>
    /// The order's per-order "ready" instant and where it came from, for the
    /// Fiyat vaad delay. A Ready fulfillment mark wins; the latest
    /// kitchen-ready mark is the fallback.
    /// </summary>
    public static (DateTime? ReadyUtc, string? Source) OrderReady(OrderTimingRow o)
    {
        // The status comparison is ordinal and case-sensitive. Any other status falls through to
        // the kitchen mark even if an update time exists.
        if (o.FulfillmentStatus == "Ready" && o.FulfillmentUpdatedAtUtc is { } f)
        {
            return (f, "Fulfillment");
        }

        // Returns (null, null) when neither mark exists, which keeps the order out of the known
        // set.
        return o.KitchenReadyMaxUtc is { } k ? (k, "Kitchen") : (null, null);
    }

    /// <summary>
    /// Delay buckets in display order: a stable key plus its Turkish label.
    /// </summary>
    private static readonly (string Key, string Label)[] Buckets =
    [
        ("OnTime", "Zamanında"),
        ("Late1To5", "0-5 dk geç"),
        ("Late5To15", "5-15 dk geç"),
        ("Late15To30", "15-30 dk geç"),
        ("Late30Plus", "30 dk'dan fazla geç"),
    ];

    /// <summary>
    /// Bounds are inclusive on the upper side. For example, 0 gives OnTime, 5.0 gives Late1To5,
    /// 15.01 gives Late15To30, and anything above 30 gives Late30Plus.
    /// </summary>
    public static string DelayBucket(double delayMinutes) => delayMinutes switch
    {
        <= 0 => "OnTime",
        <= 5 => "Late1To5",
        <= 15 => "Late5To15",
        <= 30 => "Late15To30",
        _ => "Late30Plus",
    };

    /// <summary>Fiyat vaad — per-order delay + per-source breakdown, counting orders only.</summary>
    public static OrderTimelinessStats Orders(IReadOnlyCollection<OrderTimingRow> orders)
    {
        // Orders without a promised time are left out of every figure. Orders that are resolved
        // but have no ready instant are reported as unknown.
        var resolved = orders.Where(o => o.PromisedReadyAtUtc is not null).Select(o => (Order: o, Ready: OrderReady(o))).ToList();
        var known = resolved
            .Where(x => x.Ready.ReadyUtc is not null && x.Order.PromisedReadyAtUtc is not null)
            .Select(x => (x.Order, Source: x.Ready.Source!, Delay: (x.Ready.ReadyUtc!.Value - x.Order.PromisedReadyAtUtc!.Value).TotalMinutes))
            .ToList();

        // Only late orders feed the average/median; a zero or negative delta
        // counts as on time.
        var positive = known.Where(x => x.Delay > 0).Select(x => x.Delay).ToList();

        // Buckets are counted over every known delay, on-time ones included, so the bucket counts
        // add up to known.Count.
        var buckets = Buckets.Select(b => new DelayBucketRow(b.Key, b.Label, known.Count(x => DelayBucket(x.Delay) == b.Key))).ToList();

        // The on-time count is known minus late, so a delay of exactly zero counts as on time.
        return new OrderTimelinessStats(
            resolved.Count,
            known.Count - positive.Count,
            positive.Count,
            resolved.Count - known.Count,
            DurationStats.Average(positive),
            DurationStats.Percentile(positive, 0.5),
            buckets,
            known.Count(x => x.Source == "Fulfillment"),
            known.Count(x => x.Source == "Kitchen"));
    }

    public static ServiceTimesReportView Build(
        PeriodRange period,
        Guid? stationId,
        bool includeUserDetail,
        IReadOnlyList<ServiceItemTimingRow> items,
        IReadOnlyList<TableVisitTimingRow> visits,
        IReadOnlyList<OrderTimingRow> orders)
    {
        // Throws when the period's timezone id isn't known to the host.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(period.TimezoneId);

        // Items with neither a station id nor a code share one empty-key group. The label is taken
        // from the first item in each group.
        var byStation = items
            .GroupBy(i => i.StationId?.ToString() ?? i.StationCode ?? string.Empty)
            .Select(g => Breakdown(g.Key, g.First().StationName ?? g.First().StationCode ?? "Belirsiz", g.ToList()))
            .OrderBy(r => r.Label, StringComparer.CurrentCulture)
            .ToList();

        // Only the ProductLimit busiest products, ranked by item count.
        var byProduct = items
            .GroupBy(i => i.ProductId)
            .Select(g => Breakdown(g.Key.ToString(), g.First().ProductName, g.ToList()))
            .OrderByDescending(r => r.ItemCount)
            .ThenBy(r => r.Label, StringComparer.CurrentCulture)
            .Take(ProductLimit)
            .ToList();

        // Missing CourseNo sorts last.
        var byCourse = items
            .GroupBy(i => i.CourseNo)
            .OrderBy(g => g.Key ?? int.MaxValue)
            .Select(g => Breakdown(g.Key?.ToString() ?? "none", g.Key is { } n ? $"{n}. tur" : "Tur yok", g.ToList()))
            .ToList();

        // Hours are grouped in the org timezone. On a DST fall-back night, two UTC hours land in
        // the same local hour and merge. Hours with no items get no row.
        var byHour = items
            .GroupBy(i => LocalHour(i.FiredAtUtc, tz))
            .OrderBy(g => g.Key)
            .Select(g => Breakdown(g.Key.ToString(), $"{g.Key:00}:00", g.ToList()))
            .ToList();

        // DineIn → TakeAway → Delivery, not alphabetical.
        var byServiceType = items
            .GroupBy(i => i.ServiceType ?? "Unknown")
            .OrderBy(g => g.Key switch { "DineIn" => 0, "TakeAway" => 1, "Delivery" => 2, _ => 3 })
            .Select(g => Breakdown(g.Key, ServiceStages.ServiceTypeLabel(g.Key), g.ToList()))
            .ToList();

        // Stays an empty list, not null, when user detail isn't requested.
        var userDetail = new List<ServiceTimeUserRow>();
        if (includeUserDetail)
        {
            var servers = items
                .Select(i => (UserId: i.PickedUpBy ?? i.DeliveredBy, Name: i.PickedUpBy is not null ? i.PickedUpByName : i.DeliveredByName, Wait: ServiceWait(i)))
                .Where(x => x.UserId is not null)
                .GroupBy(x => x.UserId!.Value)
                .ToDictionary(g => g.Key, g => (Name: g.First().Name, Count: g.Count(), Average: DurationStats.Average(g.Where(x => x.Wait.HasValue).Select(x => x.Wait!.Value).ToList())));

            var visitors = visits
                .Where(v => v.WaiterUserId is not null)
                .GroupBy(v => v.WaiterUserId!.Value)
                .ToDictionary(g => g.Key, g => (Name: g.First().WaiterName, Count: g.Count(), Average: DurationStats.Average(g.Select(v => DurationStats.Minutes(v.OpenedAtUtc, v.ClosedAtUtc)).Where(m => m.HasValue).Select(m => m!.Value).ToList())));

            // Union drops duplicates, so someone who both served items and waited tables gets a
            // single row.
            userDetail = servers.Keys.Union(visitors.Keys)
                .Select(id =>
                {
                    // A user missing from one dictionary gets a default tuple, so that side
                    // reports a count of 0 and a null name. The server-side name wins and the
                    // visit-side name fills in when it is null.
                    servers.TryGetValue(id, out var s);
                    visitors.TryGetValue(id, out var v);
                    return new ServiceTimeUserRow(id, s.Name ?? v.Name, s.Count, s.Average, v.Count, v.Average);
                })
                .OrderBy(r => r.UserName ?? string.Empty, StringComparer.CurrentCulture)
                .ToList();
        }

        return new ServiceTimesReportView(
            period.StartUtc,
            period.EndUtc,
            period.TimezoneId,
            stationId,
            includeUserDetail,
            items.Count,
            Stages(items),
            byStation,
            byProduct,
            byCourse,
            byHour,
            byServiceType,
            Visits(visits),
            Orders(orders),
            userDetail);
    }
}
