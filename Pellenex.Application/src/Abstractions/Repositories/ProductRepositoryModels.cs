/*
 * Flat records that carry product data out of repositories, one for product management listings
 * and one keyed by PLU code.
 */
using System;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Constructor parameters from IsWeighted onward are optional; when omitted, ConsumptionPolicy is
/// "Direct", IsWeighted is false and the rest are null.
/// </summary>
public sealed record ProductManagementRow(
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
    decimal? LastPurchasePrice,
    decimal? ReorderLevel,
    decimal StockQuantity,
    bool IsActive,
    bool IsFixedPrice,
    int ImageVersion,
    bool IsWeighted = false,
    string? PluCode = null,
    Guid? PanelId = null,
    string ConsumptionPolicy = "Direct",
    string? ManufacturerCode = null,
    string? Brand = null,
    int? FiscalSectionNo = null);

/// <summary>
/// Every field is required here, including PluCode, which is optional on the management row.
/// </summary>
public sealed record ScalePluRow(
    string PluCode,
    string Sku,
    string Name,
    decimal Price,
    string UnitCode,
    decimal TaxPercent);
