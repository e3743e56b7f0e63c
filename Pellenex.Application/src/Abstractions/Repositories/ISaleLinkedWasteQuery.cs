/*
 * Immutable positional records that carry sale lines, sale-linked waste adjustments and consumed
 * void quantities as flat rows; they hold data only, and any grouping or estimation happens in the
 * code that reads them.
 */
using System;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Paid, non-complimentary sale lines used for read-time historical waste estimation.
/// </summary>
public sealed record PortionSaleLineRow(
    Guid SaleItemId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal NetAmount,
    bool IsComplimentary,
    string ConsumptionPolicy,
    Guid? RecipeId,
    decimal? CurrentLastPurchasePrice,
    Guid? SplitFromSaleItemId = null);

/// <summary>
/// A waste adjustment tied to a sale item, where Quantity belongs to the adjustment and
/// ItemQuantity is carried separately beside it; SplitFromSaleItemId defaults to null, so callers
/// may leave it out.
/// </summary>
public sealed record SaleLinkedWasteRow(
    Guid AdjustmentId,
    Guid SaleItemId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string ReasonCode,
    decimal ItemQuantity,
    string ConsumptionPolicy,
    Guid? RecipeId,
    decimal? CurrentLastPurchasePrice,
    DateTime CreatedAtUtc,
    Guid? SplitFromSaleItemId = null);

/// <summary>
/// Pairs a sale item id with a quantity and nothing else.
/// </summary>
public sealed record ConsumedVoidQuantityRow(
    Guid SaleItemId,
    decimal Quantity);
