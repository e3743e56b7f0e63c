namespace Pellenex.Application.Services.Catalog;

/// <summary>Ürün düzenleme ekranının tek ürün görünümü (varsayılan fiyat listesi ve depo ile).</summary>
public sealed record ProductDetail(
    Guid Id,
    string Sku,
    string Name,
    string? Description,
    Guid? CategoryId,
    Guid? PanelId,
    Guid UnitId,
    Guid TaxId,
    bool IsActive,
    int ImageVersion,
    decimal Price,
    decimal Stock,
    IReadOnlyList<string> Barcodes,
    bool IsFixedPrice,
    decimal? ReorderLevel,
    decimal? LastPurchasePrice,
    bool IsWeighted,
    string? PluCode,
    IReadOnlyList<Guid> ModifierGroupIds,
    string? ManufacturerCode,
    string? Brand);
