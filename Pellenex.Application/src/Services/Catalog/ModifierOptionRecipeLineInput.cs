/*
 * Input and read shapes for one ingredient line in a modifier option's recipe; the view's sort
 * order is not nullable.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record ModifierOptionRecipeLineInput(
    Guid IngredientProductId,
    decimal Quantity,
    int? SortOrder = null);

public sealed record ModifierOptionRecipeLineView(
    Guid Id,
    Guid IngredientProductId,
    string IngredientName,
    decimal Quantity,
    int SortOrder);
