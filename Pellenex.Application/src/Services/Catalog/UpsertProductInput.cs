using System.Collections.Generic;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Insert (Id verilmedi) veya update (Id verildi) için tek akış girişi.</summary>
public sealed record UpsertProductInput(
    Guid? Id,
    string Name,
    string? Sku,
    string? Description,
    Guid? CategoryId,
    Guid UnitId,
    Guid TaxId,
    bool IsActive,
    decimal Price,
    decimal? StockQuantity,
    IReadOnlyList<string> Barcodes,
    bool IsFixedPrice = false,
    decimal? ReorderLevel = null,
    string? PluCode = null,
    bool? IsWeighted = null,
    Guid? PanelId = null,
    decimal? PurchasePrice = null,
    string? ManufacturerCode = null,
    string? Brand = null
);
