/*
 * Immutable records hold a table turnover report: totals for a UTC time window, plus rows that
 * break it down per table and per section.
 */
namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// BranchId is nullable, so a report view can carry no branch.
/// </summary>
public sealed record TableTurnoverReportView(
    DateTime FromUtc,
    DateTime ToUtc,
    string TimezoneId,
    Guid? BranchId,
    int VisitCount,
    int TableCount,
    int GuestCount,
    double? AvgSeatedMinutes,
    IReadOnlyList<TableTurnoverTableRow> Tables,
    IReadOnlyList<TableTurnoverSectionRow> Sections);

/// <summary>
/// Each row holds one section's counts and averages.
/// </summary>
public sealed record TableTurnoverSectionRow(
    string Section,
    int TableCount,
    int VisitCount,
    int GuestCount,
    double? AvgSeatedMinutes,
    double VisitsPerTable);
