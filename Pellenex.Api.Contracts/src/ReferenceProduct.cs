namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// A product found in the shared global database (no local pricing/tax yet), with a
/// flag telling the client whether it has enough catalog data to be a good
/// "materialize this" pick.
/// </summary>
public sealed record ReferenceProductResponse(
    string Barcode,
    string Name,
    string? Brand,
    string? CategoryHint,
    string? Quantity,
    bool HasImage);

/// <summary>
/// Body for materializing a global reference into a full local product — the staff-entered
/// pieces of a catalog product: selling price, unit, tax rate, plain category,
/// and (optional) opening stock.
/// </summary>
public sealed record MaterializeProductRequest(
    decimal Price,
    Guid UnitId,
    Guid TaxId,
    Guid? CategoryId,
    decimal? StockQuantity);
