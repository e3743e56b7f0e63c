using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>A reporting period resolved to the UTC window actually queried, with its comparison window. When
/// <see cref="CashSessionId"/> is set, the window is the bounds of that cash session (a shift).</summary>
public sealed record ReportWindow(
    DateOnly FromLocal,
    DateOnly ToLocal,
    DateTime StartUtc,
    DateTime EndUtc,
    DateTime PrevStartUtc,
    DateTime PrevEndUtc,
    string TimezoneId,
    int BusinessDayStartMinutes,
    Guid? CashSessionId)
{
    public bool IsShift => CashSessionId.HasValue;
}

/// <summary>A reporting period — and its comparison period — RESOLVED to the UTC window actually queried, in one place.</summary>
public sealed class ReportPeriodResolver(
    IReportSettingsRepository? settings,
    ICashSessionRepository? sessions,
    IClock? clock)
{
    /// <summary>A resolver without settings, sessions or clock: the business day starts at midnight and shift filtering is unsupported.</summary>
    public static ReportPeriodResolver Default { get; } = new(null, null, null);

    /// <summary>The effective business-day start (minutes after local midnight) for a location — <c>0</c> when no settings are available.</summary>
    public async Task<int> GetBusinessDayStartMinutesAsync(Guid? branchId, CancellationToken ct = default)
    {
        if (settings is null)
            return 0;

        var effective = await settings.GetEffectiveAsync(branchId, ct).ConfigureAwait(false);
        // With no effective settings row, the business day starts at midnight.
        return effective?.BusinessDayStartMinutes ?? 0;
    }

    public async Task<Result<ReportWindow>> ResolveAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId,
        Guid? cashSessionId = null,
        ShiftAccess? access = null,
        CancellationToken ct = default)
    {
        var businessDayStartMinutes = await GetBusinessDayStartMinutesAsync(branchId, ct).ConfigureAwait(false);

        // A session id takes precedence, and the given local dates are then ignored.
        if (cashSessionId is { } sessionId)
            return await ResolveShiftAsync(sessionId, timezoneId, businessDayStartMinutes, access, ct).ConfigureAwait(false);

        var resolved = PeriodResolver.Resolve(fromLocal, toLocal, timezoneId, businessDayStartMinutes);
        if (resolved.IsFailure)
            return Result.Failure<ReportWindow>(resolved.Error);

        var p = resolved.Value;
        return Result.Success(new ReportWindow(fromLocal, toLocal, p.StartUtc, p.EndUtc, p.PrevStartUtc, p.PrevEndUtc, p.TimezoneId, businessDayStartMinutes, null));
    }

    private async Task<Result<ReportWindow>> ResolveShiftAsync(
        Guid sessionId,
        string timezoneId,
        int businessDayStartMinutes,
        ShiftAccess? access,
        CancellationToken ct)
    {
        var tzResult = PeriodResolver.FindTimeZone(timezoneId);
        if (tzResult.IsFailure)
            return Result.Failure<ReportWindow>(tzResult.Error);
        var tz = tzResult.Value;

        if (sessions is null)
            return Result.Failure<ReportWindow>(Error.Validation("Vardiya filtresi bu bağlamda desteklenmiyor."));

        var session = await sessions.GetByIdAsync(sessionId, ct).ConfigureAwait(false);
        if (session is null)
            return Result.Failure<ReportWindow>(Error.NotFound($"Vardiya {sessionId}"));

        // The access check runs after the lookup, so an unknown session reports NotFound rather
        // than Forbidden.
        if (access is not null && !access.CanRead(session.CashierId, session.TerminalId))
            return Result.Failure<ReportWindow>(Error.Forbidden("Yalnız kendi vardiyanızın ya da kasanızın vardiyasının özetini görebilirsiniz."));

        // SpecifyKind only relabels the kind and does not convert, so the stored times are read as
        // UTC.
        var start = DateTime.SpecifyKind(session.OpenedAtUtc, DateTimeKind.Utc);
        // An open session runs up to now, taken from the injected clock when one is given.
        var end = session.ClosedAtUtc is { } closed
            ? DateTime.SpecifyKind(closed, DateTimeKind.Utc)
            : DateTime.SpecifyKind(clock?.UtcNow ?? DateTime.UtcNow, DateTimeKind.Utc);
        // A session closed at or before its opening instant would give an empty or inverted
        // window. One tick keeps EndUtc after StartUtc.
        if (end <= start)
            end = start.AddTicks(1); // zero-length guard

        // ToLocal uses the last tick before the exclusive end, so a shift that closes exactly at a
        // business-day boundary stays on the earlier day. The comparison window is empty (start to
        // start) because a shift has no prior period.
        return Result.Success(new ReportWindow(
            PeriodResolver.BusinessDateOf(start, tz, businessDayStartMinutes),
            PeriodResolver.BusinessDateOf(end.AddTicks(-1), tz, businessDayStartMinutes),
            start,
            end,
            start,
            start,
            tz.Id,
            businessDayStartMinutes,
            sessionId));
    }
}
