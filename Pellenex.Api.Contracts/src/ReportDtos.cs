/*
 * Immutable records for report responses over a date range and time zone, covering per-product and
 * per-category sales totals and pairs of products sold together.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record ProductReportResponse(
    DateOnly              FromDate,
    DateOnly              ToDate,
    string                TimezoneId,
    IReadOnlyList<ProductSalesResponse>  Products,
    IReadOnlyList<CategorySalesResponse> Categories);

/// <summary>
/// Cost and profit are nullable, so a product row can carry quantity and revenue without cost
/// figures.
/// </summary>
public sealed record ProductSalesResponse(
    string   Name,
    decimal  Quantity,
    decimal  NetRevenue,
    decimal? UnitCost,
    decimal? TotalCost,
    decimal? Profit);

public sealed record ProductCorrelationReportResponse(
    DateOnly                                FromDate,
    DateOnly                                ToDate,
    string                                  TimezoneId,
    IReadOnlyList<ProductCorrelationResponse> Pairs);

public sealed record ProductCorrelationResponse(
    Guid    ProductAId,
    string  ProductA,
    Guid    ProductBId,
    string  ProductB,
    int     TogetherCount,
    int     ProductASaleCount,
    decimal Confidence);

/// <summary>
/// Unlike product rows, category rows add a sales count and omit unit cost.
/// </summary>
public sealed record CategorySalesResponse(
    string   Name,
    int      SalesCount,
    decimal  Quantity,
    decimal  NetRevenue,
    decimal? TotalCost,
    decimal? Profit);
