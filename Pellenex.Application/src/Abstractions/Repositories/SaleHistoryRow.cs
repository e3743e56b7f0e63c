/*
 * Holds one sale's summary for history listings as settable properties; Number and ProductNames
 * default to empty text, and CustomerName may be null.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>History row: one sale for sales history.</summary>
public sealed class SaleHistoryRow
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public DateTime IssuedAtUtc { get; set; }
    public decimal GrandTotal { get; set; }
    public string? CustomerName { get; set; }
    public string ProductNames { get; set; } = "";
}
