using Pellenex.Domain.Entities;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Dashboard'un Calisan Urunler DataGrid'ine basilan satir DTO'su.
/// Duz alanlar; API'de JSON olarak paylasilir.
/// </summary>
public sealed record ProductManagementItemDto(
    Guid Id,
    string Sku,
    string Name,
    Guid? CategoryId,
    string CategoryName,
    Guid UnitId,
    string UnitCode,
    Guid TaxId,
    decimal TaxRate,
    bool TaxInclusive,
    decimal Price,
    decimal? PurchasePrice,
    decimal? ReorderLevel,
    decimal StockQuantity,
    bool IsActive,
    bool IsFixedPrice,
    /// <summary>Urun kartindaki manuel resim surumu (yenilenen var mi / onbellek icin).</summary>
    int ImageVersion,
    /// <summary>Tarti urunu: kasada agirlik girilir.</summary>
    bool IsWeighted = false,
    /// <summary>Ikincil barkod (PLU), NULL = atanmamis.</summary>
    string? PluCode = null,
    /// <summary>Satis noktasi paneli (FK); NULL = atanmamis.</summary>
    Guid? PanelId = null,
    /// <summary>Stok tuketim politikasi.</summary>
    string ConsumptionPolicy = nameof(ProductConsumptionPolicy.Direct),
    /// <summary>Uretici kodu.</summary>
    string? ManufacturerCode = null,
    string? Brand = null,
    /// <summary>Mali bolum numarasi; NULL = atanmamis.</summary>
    int? FiscalSectionNo = null
);
