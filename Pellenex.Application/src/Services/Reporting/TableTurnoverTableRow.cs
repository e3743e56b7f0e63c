namespace Pellenex.Application.Services.Reporting;

/// <summary>One table's occupancy over a window, attributed via its sales.</summary>
public sealed record TableTurnoverTableRow(
    Guid TableId,
    string TableName,
    string Section,
    int VisitCount,
    int GuestCount,
    double? AvgSeatedMinutes);
