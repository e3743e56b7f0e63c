/*
 * Defines the records that carry report requests, filters, render options and result views between
 * reporting services, plus two pieces of behavior. ReportExportSnapshot.Create freezes an executed
 * report together with the request that produced it, stamping a UTC time and a SHA-256 content
 * hash. ReportRuntimeMetrics keeps process-wide execution counters that any thread can update
 * through Track and read through Snapshot.
 */
using System.Security.Cryptography;

namespace Pellenex.Application.Services.Reporting;

public sealed record ReportDefinition(
    string Code,
    string Name,
    string Module,
    string? Description,
    IReadOnlyList<string> RequiredPermissions,
    bool IsJobCompatible);

public sealed record ReportExecutionRequest(
    string ReportCode,
    ReportFilterSet Filters,
    ReportRenderOptions Options);

public sealed record ReportFilterSet(
    IReadOnlyList<string> StationCodes,
    IReadOnlyList<string> UserCodes,
    IReadOnlyList<Guid>? UserIds = null);

public sealed record ReportRenderOptions(
    bool IncludeChart,
    bool IncludeRawData,
    int Limit);

public sealed record ReportExecutionView(string Code, string Name, string Format, string Content);

public sealed record StationThroughputStat;

public sealed record UserEfficiencyStat;

public sealed record HospitalityHealthSnapshotView(
    IReadOnlyList<StationThroughputStat> StationThroughput,
    IReadOnlyList<UserEfficiencyStat> UserEfficiency,
    DateTime GeneratedAtUtc,
    long LatencyMs);

public sealed record DailySalesByStationView(
    int Limit,
    string TimezoneId,
    DateTime FromUtc,
    DateTime ToUtc,
    IReadOnlyList<DailySalesByStationRow> Rows);

public sealed record DailySalesByStationRow(
    DateOnly Day,
    string StationCode,
    string StationName,
    decimal SalesAmount,
    int OrdersCount,
    decimal AverageTicket);

public sealed record OrderTimelinessStats(
    int OrderCount,
    int OnTimeCount,
    int LateCount,
    int UnknownCount,
    double? AvgDelayMinutes,
    double? MedianDelayMinutes,
    IReadOnlyList<DelayBucketRow> DelayBuckets,
    int ReadyFromFulfillmentCount,
    int ReadyFromKitchenCount);

public sealed record ServiceTimeUserRow(
    Guid UserId,
    string UserName,
    int DeliveredCount,
    double? AvgServiceWaitMinutes,
    int VisitCount,
    double? AvgSeatedMinutes);

public sealed record ServiceTimesReportView(
    DateTime FromUtc,
    DateTime ToUtc,
    string TimezoneId,
    Guid? StationId,
    bool UserDetailIncluded,
    int ItemCount,
    IReadOnlyList<ServiceStageStat> Stages,
    IReadOnlyList<ServiceTimeBreakdownRow> ByStation,
    IReadOnlyList<ServiceTimeBreakdownRow> ByProduct,
    IReadOnlyList<ServiceTimeBreakdownRow> ByCourse,
    IReadOnlyList<ServiceTimeBreakdownRow> ByHour,
    IReadOnlyList<ServiceTimeBreakdownRow> ByServiceType,
    TableVisitStats TableVisits,
    OrderTimelinessStats Orders,
    IReadOnlyList<ServiceTimeUserRow> ByUser);

public sealed record ReportExportSnapshot(
    string ReportCode,
    string ReportName,
    string Format,
    string Content,
    string ContentHash,
    DateTime GeneratedAtUtc,
    string? GeneratedBy,
    ReportFilterSet Filters,
    ReportRenderOptions Options)
{
    /// <summary>
    /// Takes code, name, format and content from the execution, but filters and options from the
    /// request. A null Content becomes an empty string, so the stored content and its hash are
    /// never null.
    /// </summary>
    public static ReportExportSnapshot Create(
        ReportExecutionView execution,
        ReportExecutionRequest request,
        DateTime generatedAtUtc,
        string? generatedBy)
    {
        var content = execution.Content ?? string.Empty;
        return new ReportExportSnapshot(
            execution.Code,
            execution.Name,
            execution.Format,
            content,
            ComputeSha256(content),
            NormalizeUtc(generatedAtUtc),
            generatedBy,
            request.Filters,
            request.Options);
    }

    private static string ComputeSha256(string content)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        var hash = SHA256.HashData(bytes);
        // SHA-256 yields 32 bytes, which become 64 lowercase hexadecimal characters, so equal
        // content always gives the same string.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Utc values pass through unchanged; Local and Unspecified values go through ToUniversalTime,
    /// which treats Unspecified as local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
}

/// <summary>
/// The counters are static, so they are shared by the whole process, and this class offers no way
/// to reset them.
/// </summary>
public static class ReportRuntimeMetrics
{
    private static long s_total;
    private static long s_success;
    private static long s_failures;
    private static long s_totalDurationMs;

    public static void Track(string reportCode, long durationMs, bool success)
    {
        Interlocked.Increment(ref s_total);
        // Negative durations are added as zero, so the running total never decreases.
        Interlocked.Add(ref s_totalDurationMs, Math.Max(durationMs, 0));
        if (success)
        {
            Interlocked.Increment(ref s_success);
            return;
        }

        Interlocked.Increment(ref s_failures);
    }

    /// <summary>
    /// Returns an anonymous object whose snake_case property names become the keys when it is
    /// serialized. Counters are read one at a time, so a concurrent Track may briefly leave total
    /// ahead of success plus failures.
    /// </summary>
    public static object Snapshot()
    {
        var total = Interlocked.Read(ref s_total);
        var success = Interlocked.Read(ref s_success);
        var failures = Interlocked.Read(ref s_failures);
        var totalDurationMs = Interlocked.Read(ref s_totalDurationMs);
        // The average is total duration over executions, for example 1000 ms over 4 runs gives
        // 250; with no runs it is null instead of dividing by zero.
        double? avgMs = total > 0 ? (double)totalDurationMs / total : null;
        return new
        {
            executions_total = total,
            executions_success = success,
            executions_failed = failures,
            executions_avg_duration_ms = avgMs
        };
    }
}
