namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Raw close-check data: everything the shift-close pre-check needs.
/// </summary>
public sealed class ShiftCloseCheckData
{
    public int PartiallyPaidOpenSaleCount { get; set; }
    public decimal PartiallyPaidAmount { get; set; }
    public int FailedPrintJobCount { get; set; }
    public int UncertainPrintJobCount { get; set; }
    /// <summary>
    /// Starts empty, never null, so callers can count it without a null check.
    /// </summary>
    public IReadOnlyList<string> OpenTableNames { get; set; } = Array.Empty<string>();
}
