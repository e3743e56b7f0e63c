/*
 * Flat read-model records returned by product repository queries, each shaped for one consumer
 * rather than carrying the full Product entity.
 */
namespace Pellenex.Application.Abstractions.Repositories;

public sealed record PriceListOption(Guid Id, string Name, bool IsDefault, Guid? PriceListId);

/// <summary>
/// Filled by ListForScalePluAsync. Price is never null there because unpriced products are
/// excluded, TaxPercent is the tax rate times 100, and UnitCode is empty when the unit is missing.
/// </summary>
public sealed record ScalePluRow(string PluCode, string Sku, string Name, decimal Price, string UnitCode, decimal TaxPercent);

public sealed record ProductCsvExportRow(
    string Name,
    string? Brand,
    string? Category,
    string Unit,
    decimal TaxRate,
    decimal? LastPurchasePrice,
    decimal SalePrice,
    decimal? MinStock,
    decimal StockQty,
    string? PrimaryBarcode,
    string? AdditionalBarcodes,
    bool IsActive,
    bool IsWeighted,
    string? Plu,
    string? Code,
    string? Description,
    string? ManufacturerCode,
    decimal? MaxStock,
    bool AskQuantity,
    bool AutoPrint,
    string? MenuLabel,
    string? ScreenColor,
    bool AskPrice,
    bool ShowInMenu,
    string? PassiveReason,
    string? ScreenCode,
    string? ItemCode,
    string? Tags,
    bool MustFollow,
    string? Supplier);
