namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Fiscal modülünün ihtiyaç duyduğu ürün katalog verisi (read-only).
/// </summary>
public sealed record FiscalProductInfo(
    Guid     ProductId,
    bool     IsFixedPrice,
    int?     FiscalSectionNo,     // Category.FiscalSectionNo
    string?  Barcode,
    Guid?    CategoryId = null);

/// <summary>
/// Ürün/kategori eşleme kontrolünde kullanılan ürün verisi.
/// </summary>
public sealed record FiscalCoverageProduct(
    Guid     ProductId,
    string   Name,
    decimal  TaxRate,
    bool     IsFixedPrice,
    int?     FiscalSectionNo,
    Guid?    CategoryId = null);
