/*
 * Immutable records for service-time reporting: queries carry a UTC window plus an
 * OperationsScope, whose station id and station code list are both optional.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record ServiceStageCalendarStat(
    DateOnly Day,
    string StageCode,
    string Description,
    int Count,
    double? AvgMinutes);

public sealed record OperationsScope(Guid? StationId, IReadOnlyList<string>? StationCodes);

public sealed record ServiceTimeBreakdownQuery(DateTime FromUtc, DateTime ToUtc, int Limit, OperationsScope Scope);

public sealed record OperationsRollupQuery(DateTime FromUtc, DateTime ToUtc, OperationsScope Scope);
