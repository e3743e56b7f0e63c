namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One price override — a sale line sold at a price departing from the
/// catalog, one row per sale item.
/// </summary>
public sealed class PriceOverrideRow
{
    public Guid SaleItemId { get; set; }
    public Guid SaleId { get; set; }
    public string? SaleNumber { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    /// <summary>
    /// The override gap is UnitPrice minus ListPrice, e.g. 8.00 − 10.00 = −2.00, and there is none
    /// when ListPrice is null.
    /// </summary>
    public decimal UnitPrice { get; set; }
    /// <summary>Catalog list price; null when the product was deleted.</summary>
    public decimal? ListPrice { get; set; }
    public bool IsEstimated { get; set; }
    public Guid? CashierId { get; set; }
    public string? CashierName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
