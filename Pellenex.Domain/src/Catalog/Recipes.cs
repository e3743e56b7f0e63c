using Pellenex.Domain.Common;

namespace Pellenex.Domain.Catalog;

/// <summary>Versioned recipe of a product; YieldQuantity portions come out of one batch of its lines (default 1).</summary>
public sealed class Recipe : EntityBase
{
    public Guid ProductId { get; set; }
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public decimal YieldQuantity { get; set; } = 1m;
    public string? Note { get; set; }
}

/// <summary>Ingredient line of a recipe; ConversionFactor defaults to 1 and WastePercent to 0.</summary>
public sealed class RecipeLine : EntityBase
{
    public Guid RecipeId { get; set; }
    public Guid IngredientProductId { get; set; }
    public decimal Quantity { get; set; }
    public Guid? UnitId { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal WastePercent { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Ingredient a modifier option consumes per portion of the sale line.</summary>
public sealed class ModifierOptionRecipeLine : EntityBase
{
    public Guid ModifierOptionId { get; set; }
    public Guid IngredientProductId { get; set; }
    public decimal Quantity { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A production run: Quantity batches of the recipe made ProducedQuantity of the product.</summary>
public sealed class ProductionRun : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public Guid RecipeId { get; set; }
    public decimal Quantity { get; set; }
    public decimal ProducedQuantity { get; set; }
    public decimal TotalCost { get; set; }
    public bool CostKnown { get; set; }
    public Guid? RecordedBy { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

/// <summary>Quantity of one ingredient a recipe consumes.</summary>
public sealed record RecipeConsumption(Guid ProductId, decimal Quantity)
{
    public Guid IngredientProductId => ProductId;
}

/// <summary>Ingredient use of quantity portions: line quantity × conversion × (1 + waste %) / yield, plus modifier lines per portion; summed per ingredient, 4 places.</summary>
public static class RecipeConsumptionCalculator
{
    public static IReadOnlyList<RecipeConsumption> Compute(decimal quantity, decimal yieldQuantity,
        IEnumerable<RecipeLine> lines, IEnumerable<ModifierOptionRecipeLine>? modifierLines = null)
        => lines.Select(l => (Id: l.IngredientProductId, Qty: quantity * l.Quantity * l.ConversionFactor * (1m + l.WastePercent / 100m) / yieldQuantity))
            .Concat((modifierLines ?? []).Select(m => (Id: m.IngredientProductId, Qty: quantity * m.Quantity)))
            .GroupBy(x => x.Id)
            .Select(g => new RecipeConsumption(g.Key, decimal.Round(g.Sum(x => x.Qty), 4, MidpointRounding.AwayFromZero)))
            .ToList();
}
