namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Ürün kataloğunun CSV dışa aktarım satırı.
/// </summary>
/// <param name="Barcodes">Virgülle ayrılmış barkod listesi. Boş = bu ürünün alt barkod satırı yok.</param>
/// <param name="ManufacturerCode">Markanın (üretici/firma) gerçek ürün kodu.</param>
/// <param name="Brand">Ürünün marka etiketi (Migration 115).</param>
public sealed record ProductCsvExportRow(
    string Sku,
    string Name,
    string? CategoryName,
    string? UnitName,
    decimal TaxPercent,
    decimal Price,
    decimal? LastPurchasePrice,
    decimal? ReorderLevel,
    decimal StockQuantity,
    string? Barcodes,
    bool IsActive,
    bool IsWeighted = false,
    string? PluCode = null,
    string? ManufacturerCode = null,
    string? Brand = null);
