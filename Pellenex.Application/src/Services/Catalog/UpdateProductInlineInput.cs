/*
 * Holds a product Id plus optional price, stock, reorder level, purchase price, tax and active
 * values.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record UpdateProductInlineInput(
    Guid Id,
    decimal? Price = null,
    decimal? StockQuantity = null,
    decimal? ReorderLevel = null,
    decimal? PurchasePrice = null,
    Guid? TaxId = null,
    bool? IsActive = null);
