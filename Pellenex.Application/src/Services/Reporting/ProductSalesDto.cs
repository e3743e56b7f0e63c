using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Per-product sales breakdown for a report period.
/// </summary>
public sealed record ProductSalesDto(
    string Name,
    decimal Quantity,
    decimal NetRevenue,
    decimal? UnitCost,
    decimal? TotalCost,
    decimal? Profit)
{
    /// <summary>
    /// Alias of NetRevenue, ignored so JSON output carries the value only once.
    /// </summary>
    [JsonIgnore]
    public decimal Revenue => NetRevenue;
}
