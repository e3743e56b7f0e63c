/*
 * Three catalog rules are checked. An unknown consumption policy text counts as Direct. The
 * well-known misc and service-charge products are not stock tracked. Recipe use multiplies each
 * line by the sold quantity, conversion factor and waste, divides by the yield, and then adds the
 * modifier lines.
 */
using Pellenex.Domain.Catalog;
using Pellenex.Shared;
using Xunit;

namespace Pellenex.Tests.Domain;

public class CatalogRulesTests
{
    [Theory]
    [InlineData("below_limit", "Direct")]
    [InlineData("Recipe", "Recipe")]
    [InlineData("None", "None")]
    public void Unknown_consumption_policies_count_as_direct(string policy, string effective)
        => Assert.Equal(effective, ConsumptionPolicies.Effective(policy));

    [Fact]
    public void Misc_and_system_products_move_no_stock()
    {
        Assert.False(StockPolicy.IsStockTracked(WellKnownIds.MiscProduct));
        Assert.False(StockPolicy.IsStockTracked(WellKnownIds.ServiceChargeProduct));
        Assert.True(StockPolicy.IsStockTracked(Guid.NewGuid()));
    }

    [Fact]
    public void Recipe_use_scales_by_yield_and_waste_and_adds_modifier_lines_per_ingredient()
    {
        Guid flour = Guid.NewGuid(), salt = Guid.NewGuid();
        RecipeLine[] lines =
        [
            new() { IngredientProductId = flour, Quantity = 0.5m, ConversionFactor = 1000m, WastePercent = 10m },
            new() { IngredientProductId = salt, Quantity = 1m },
        ];
        ModifierOptionRecipeLine[] extra = [new() { IngredientProductId = flour, Quantity = 0.1m }];

        // Compute gets a sold quantity of 3 and a yield of 2. ToDictionary would throw on a
        // repeated product, so flour's modifier line must be merged into its recipe line rather
        // than returned as a second entry. Salt leaves conversion and waste unset, which act as 1
        // and 0: 3 × 1 ÷ 2 = 1.5.
        var use = RecipeConsumptionCalculator.Compute(3m, 2m, lines, extra).ToDictionary(c => c.ProductId, c => c.Quantity);

        Assert.Equal(825.3m, use[flour]); // 3 × 0.5 × 1000 × 1.1 / 2 + 3 × 0.1
        Assert.Equal(1.5m, use[salt]);
        // One unit over a yield of 3 is one third, expected at four decimal places.
        Assert.Equal(0.3333m, RecipeConsumptionCalculator.Compute(1m, 3m, [lines[1]]).Single().Quantity);
    }
}
