/*
 * Records describing the ingredient lines of a modifier option's recipe.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// SortOrder is optional and is null when the caller leaves it out.
/// </summary>
public sealed record ModifierOptionRecipeLineRequest(
    Guid IngredientProductId,
    decimal Quantity,
    int? SortOrder = null);

public sealed record SetModifierOptionRecipeLinesRequest(IReadOnlyList<ModifierOptionRecipeLineRequest>? Lines);
