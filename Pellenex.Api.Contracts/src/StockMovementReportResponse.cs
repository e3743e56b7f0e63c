/*
 * Immutable DTO records that list individual stock movements for a date range in a named time
 * zone.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record StockMovementReportResponse(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<StockMovementResponse> Movements,
    bool IsLimited
);

/// <summary>
/// One movement row; UnitCost is nullable, so a row may have no cost.
/// </summary>
public sealed record StockMovementResponse(
    DateTime OccurredAtUtc,
    string ProductName,
    string Type,
    decimal Quantity,
    decimal? UnitCost,
    string RefDocumentType
);
