/*
 * Read-only record of one sale-consumption entry: an ingredient quantity with optional costs,
 * movement and recipe links, status and time.
 */
namespace Pellenex.Application.Services.Sales;

public sealed record SaleConsumptionEntryView(
    Guid Id,
    Guid EventId,
    Guid? IngredientProductId,
    string IngredientName,
    decimal Quantity,
    decimal? UnitCost,
    string CostSource,
    decimal? TotalCost,
    Guid? StockMovementId,
    Guid? RecipeId,
    string Status,
    DateTime OccurredAtUtc);
