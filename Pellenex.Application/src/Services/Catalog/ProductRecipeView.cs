/*
 * Read models for a product's recipe: the product with its consumption policy, an optional fully
 * detailed active version, and a list of version summaries.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record RecipeVersionView(
    Guid Id,
    int Version,
    bool IsActive,
    decimal YieldQuantity,
    string Note,
    DateTime CreatedAtUtc,
    Guid? CreatedBy,
    IReadOnlyList<RecipeLineView> Lines);

/// <summary>
/// A lighter form of a version that carries a line count instead of the lines themselves.
/// </summary>
public sealed record RecipeVersionSummary(
    Guid Id,
    int Version,
    bool IsActive,
    decimal YieldQuantity,
    string Note,
    DateTime CreatedAtUtc,
    int LineCount);

public sealed record ProductRecipeView(
    Guid ProductId,
    string ProductName,
    string ConsumptionPolicy,
    RecipeVersionView? Active,
    IReadOnlyList<RecipeVersionSummary> Versions);
