namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One sale line item with the resolved product name + consumption flag,
/// joined for the consumption-resolution pipeline.
/// <see cref="IsDeleted"/> carries the soft-delete bit from
/// <c>public.products</c>.
/// </summary>
public sealed record SaleConsumptionItemRow(
    Guid SaleItemId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string PrepState,
    string? ConsumptionPolicy,
    Guid? RecipeId,
    int? RecipeVersion,
    bool IsDeleted);

/// <summary>
/// Read shape for a single inventory-consumption entry (the line that fell
/// out of one sale item's recipe explosion or trading-product decrement).
///
/// Mirrors <c>sale_consumption_entries</c>.
/// </summary>
public sealed record SaleConsumptionEntryRow(
    Guid Id,
    Guid SaleItemId,
    Guid EventId,
    Guid? IngredientProductId,
    string IngredientName,
    decimal Quantity,
    decimal? UnitCost,
    string? CostSource,
    Guid? StockMovementId,
    Guid? RecipeId,
    string Status,
    DateTime OccurredAtUtc);
