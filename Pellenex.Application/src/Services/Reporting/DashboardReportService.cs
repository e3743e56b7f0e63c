/*
 * Immutable report records carry dashboard results: per-category sales with optional cost and
 * profit, pairs of products sold together, and stock movements over a date range in a named
 * timezone.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.Reporting;

public sealed record CategorySalesDto(string Name, int SalesCount, decimal Quantity, decimal NetRevenue, decimal? TotalCost, decimal? Profit)
{
    /// <summary>
    /// Revenue only mirrors NetRevenue, so ignoring it keeps the value from appearing twice in
    /// serialized JSON.
    /// </summary>
    [JsonIgnore]
    public decimal Revenue => NetRevenue;
}

public sealed record ProductCorrelationReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<ProductCorrelationDto> Pairs);

public sealed record ProductCorrelationDto(
    Guid ProductAId,
    string ProductA,
    Guid ProductBId,
    string ProductB,
    int TogetherCount,
    int ProductASaleCount,
    decimal Confidence);

public sealed record StockMovementReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<StockMovementDto> Movements,
    bool IsLimited);

public sealed record StockMovementDto(
    DateTime OccurredAtUtc,
    string ProductName,
    string Type,
    decimal Quantity,
    decimal? UnitCost,
    string? RefDocumentType);
