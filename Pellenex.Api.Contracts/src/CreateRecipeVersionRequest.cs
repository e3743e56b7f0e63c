/*
 * Request data for creating a new recipe version, where yield, note and lines may each be omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateRecipeVersionRequest(
    decimal? YieldQuantity,
    string? Note,
    IReadOnlyList<RecipeLineRequest>? Lines);
