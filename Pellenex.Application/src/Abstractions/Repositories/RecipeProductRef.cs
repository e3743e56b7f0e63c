namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Strongly-typed product descriptor used by the recipe CRUD handlers.
/// Carries the small subset of the products catalog field set the recipe
/// flow needs (id / name / unit / consumption policy / last purchase
/// price). Soft-deleted products surface <see cref="IsDeleted"/> = true.
/// </summary>
public sealed record RecipeProductRef(
    Guid Id,
    string Name,
    Guid UnitId,
    string ConsumptionPolicy,
    decimal? LastPurchasePrice,
    bool IsDeleted);
