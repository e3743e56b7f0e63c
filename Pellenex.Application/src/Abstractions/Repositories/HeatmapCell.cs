namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>One cell of the revenue heat map: posted sales summed for a
/// weekday × hour bucket.</summary>
public sealed class HeatmapCell
{
    /// <summary>
    /// Weekday and Hour together key one bucket, so each pair appears once.
    /// </summary>
    public int Weekday { get; set; }
    public int Hour { get; set; }
    public int SalesCount { get; set; }
    public decimal Revenue { get; set; }
}
