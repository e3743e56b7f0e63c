namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Bir etiket kalemi için gereken minimum alan: Ürün + barkod + birim.
/// Render-only okuma projeksiyonu — entity'ye dokunmaz.
/// </summary>
public sealed record ProductLabelRow(
    Guid Id,
    string Sku,
    string Name,
    decimal Price,
    string PrimaryBarcode,
    string UnitName);
