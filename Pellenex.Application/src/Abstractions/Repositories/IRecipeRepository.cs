/*
 * Declares recipe (BOM) persistence outside the generic repository. It covers product references
 * and consumption policy, versioned recipes and their lines, recipe lines for modifier options,
 * and unit existence checks. A recipe and its lines are inserted by separate calls. Versioning,
 * deactivation and the active-recipe lookup all work from product ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن دستورپخت (BOM)، خطوط آن و خطوط دستورپخت گزینه‌های افزودنی.
/// </summary>
public interface IRecipeRepository
{
    Task<IReadOnlyList<RecipeProductRef>> ListProductRefsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);
    /// <summary>
    /// The policy is a plain string, and the call reports a bool result.
    /// </summary>
    Task<bool> SetConsumptionPolicyAsync(Guid productId, string policy, Guid? userId, CancellationToken ct = default);
    Task<bool> IsUsedAsIngredientAsync(Guid productId, CancellationToken ct = default);

    /// <summary>
    /// قفل می‌گیرد و شمارهٔ نسخهٔ بعدی دستورپخت کالا را برمی‌گرداند.
    /// </summary>
    Task<int> LockAndGetNextVersionAsync(Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<Recipe>> ListRecipesByProductAsync(Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<Recipe>> ListRecipesByIdsAsync(IReadOnlyCollection<Guid> recipeIds, CancellationToken ct = default);
    /// <summary>
    /// Returns a Guid-to-Guid dictionary built for the requested product ids.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Guid>> GetActiveRecipeIdsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);
    Task<IReadOnlyList<RecipeLine>> ListLinesByRecipeIdsAsync(IReadOnlyCollection<Guid> recipeIds, CancellationToken ct = default);
    Task DeactivateRecipesAsync(Guid productId, Guid? userId, CancellationToken ct = default);
    Task InsertRecipeAsync(Recipe recipe, CancellationToken ct = default);
    Task InsertRecipeLineAsync(RecipeLine line, CancellationToken ct = default);
    Task<bool> ModifierOptionExistsAsync(Guid optionId, CancellationToken ct = default);
    Task<IReadOnlyList<ModifierOptionRecipeLine>> ListModifierOptionLinesAsync(IReadOnlyCollection<Guid> optionIds, CancellationToken ct = default);
    /// <summary>
    /// Replaces an option's lines as a whole set and records the acting user.
    /// </summary>
    Task ReplaceModifierOptionLinesAsync(Guid optionId, IReadOnlyList<ModifierOptionRecipeLine> lines, Guid? userId, CancellationToken ct = default);
    /// <summary>
    /// Returns a list of unit ids for the given collection. Comparing it with the input shows which
    /// ids are absent.
    /// </summary>
    Task<IReadOnlyList<Guid>> ListExistingUnitIdsAsync(IReadOnlyCollection<Guid> unitIds, CancellationToken ct = default);
}
