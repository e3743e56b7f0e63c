
/*
 * Immutable records that carry product data through the API: a label lookup by product ids with an
 * optional price list, the label rows, a product create-or-update payload with its returned id,
 * and a list of product ids for a panel.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record ProductLabelsRequest(IReadOnlyList<Guid> ProductIds, Guid? PriceListId);

public sealed record ProductLabelDto(Guid Id, string Sku, string Name, decimal Price, string PrimaryBarcode, string UnitName);

/// <summary>
/// Only the trailing parameters have defaults, so callers may leave them out; IsFixedPrice then
/// becomes false and every other omitted field becomes null.
/// </summary>
public sealed record UpsertProductRequest(
    string Name,
    string Sku,
    string? Description,
    Guid? CategoryId,
    Guid UnitId,
    Guid TaxId,
    bool IsActive,
    decimal Price,
    decimal? StockQuantity,
    string[] Barcodes,
    bool IsFixedPrice = false,
    decimal? ReorderLevel = null,
    Guid? PanelId = null,
    decimal? PurchasePrice = null,
    string? PluCode = null,
    bool? IsWeighted = null,
    string? ManufacturerCode = null,
    string? Brand = null);

public sealed record ProductUpsertedResponse(Guid Id);

public sealed record SetProductPanelProductsRequest(IReadOnlyList<Guid> ProductIds);
