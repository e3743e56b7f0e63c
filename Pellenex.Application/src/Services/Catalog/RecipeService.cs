/*
 * Manages versioned product recipes: it reads the active version together with summaries of every
 * version, and it creates new versions. GetAsync runs a read-committed transaction that is rolled
 * back in finally, after it loads the non-deleted product and builds the view. CreateVersionAsync
 * checks the input rules, then inside the transaction checks the product, stock tracking,
 * ingredients and units. It then obtains the next version number, deactivates the existing
 * recipes, inserts the new recipe and its lines, builds the view and commits. Failures after the
 * transaction opens roll back through FailAsync or the catch block.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Ürün reçetesi (bileşen listesi) yönetimi.</summary>
public sealed class RecipeService
{
    private readonly IUnitOfWork _uow;
    private readonly IRecipeRepository _recipes;
    private readonly IPosSession _session;
    private readonly ILogger<RecipeService> _logger;

    public RecipeService(IUnitOfWork uow, IRecipeRepository recipes, IPosSession session, ILogger<RecipeService> logger)
    {
        _uow = uow;
        _recipes = recipes;
        _session = session;
        _logger = logger;
    }

    /// <summary>Ürünün reçetesi: aktif sürüm + sürüm özetleri. Ürün yoksa not_found.</summary>
    public async Task<Result<ProductRecipeView>> GetAsync(Guid productId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Filtering on IsDeleted makes a deleted product count as not found. SingleOrDefault
            // throws if more than one non-deleted ref matches the id.
            var product = (await _recipes.ListProductRefsAsync(new[] { productId }, ct).ConfigureAwait(false))
                .SingleOrDefault(p => !p.IsDeleted);
            if (product is null)
                return Result.Failure<ProductRecipeView>(new Error("not_found", "Ürün bulunamadı."));

            var view = await BuildViewAsync(product, ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Yeni reçete sürümü: eldeki aktif sürüm pasife alınır, yeni sürüm (v = max+1) aktif olarak yazılır.</summary>
    public async Task<Result<ProductRecipeView>> CreateVersionAsync(Guid productId, RecipeVersionInput input, CancellationToken ct = default)
    {
        // Rule validation runs before BeginAsync, so invalid input returns without opening a
        // transaction.
        var rulesError = RecipeRules.ValidateVersion(productId, input);
        if (rulesError is not null)
            return Result.Failure<ProductRecipeView>(rulesError);

        var lines = input.Lines;
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = (await _recipes.ListProductRefsAsync(new[] { productId }, ct).ConfigureAwait(false))
                .SingleOrDefault(p => !p.IsDeleted);
            if (product is null)
                return await FailAsync(new Error("not_found", "Ürün bulunamadı."), ct).ConfigureAwait(false);

            // When StockPolicy.IsStockTracked returns false for the product, a validation error is
            // returned and no recipe is written.
            if (!StockPolicy.IsStockTracked(productId))
                return await FailAsync(Error.Validation("Çeşitli ürüne reçete tanımlanamaz."), ct).ConfigureAwait(false);

            // malzemeleri doğrula: ürün var + stoktakip=Evet
            var ingredientIds = lines.Select(l => l.IngredientProductId).ToList();
            var ingredientRefs = await _recipes.ListProductRefsAsync(ingredientIds, ct).ConfigureAwait(false);
            var ingredientError = RecipeRules.ValidateIngredients(ingredientIds, ingredientRefs);
            if (ingredientError is not null)
                return await FailAsync(ingredientError, ct).ConfigureAwait(false);

            // Only distinct, non-null unit ids are checked, and the number of ids found must equal
            // the number asked for. For example, lines with units A, A, B ask for two ids; if only
            // A exists, 1 differs from 2 and the request fails.
            var unitIds = lines.Where(l => l.UnitId.HasValue).Select(l => l.UnitId!.Value).Distinct().ToList();
            if (unitIds.Count > 0 && (await _recipes.ListExistingUnitIdsAsync(unitIds, ct).ConfigureAwait(false)).Count != unitIds.Count)
                return await FailAsync(Error.Validation("Birimlerden biri bulunamadı."), ct).ConfigureAwait(false);

            // The next version number is obtained inside the transaction, before any write for
            // this request.
            var version = await _recipes.LockAndGetNextVersionAsync(productId, ct).ConfigureAwait(false);
            // Deactivating every existing recipe of the product before the insert leaves the new
            // version as the one marked active.
            await _recipes.DeactivateRecipesAsync(productId, _session.UserId, ct).ConfigureAwait(false);

            // YieldQuantity defaults to 1. A null, empty or whitespace note is stored as null, and
            // any other note is trimmed.
            var recipe = new Recipe
            {
                Id = Guid.NewGuid(),
                ProductId = productId,
                Version = version,
                IsActive = true,
                YieldQuantity = input.YieldQuantity ?? 1m,
                Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId
            };
            await _recipes.InsertRecipeAsync(recipe, ct).ConfigureAwait(false);

            // Lines are inserted one call at a time in input order. A null ConversionFactor
            // becomes 1, a null WastePercent becomes 0 and a null SortOrder becomes the index i.
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var line = new RecipeLine
                {
                    RecipeId = recipe.Id,
                    IngredientProductId = l.IngredientProductId,
                    Quantity = l.Quantity,
                    UnitId = l.UnitId,
                    ConversionFactor = l.ConversionFactor ?? 1m,
                    WastePercent = l.WastePercent ?? 0m,
                    SortOrder = l.SortOrder ?? i,
                    CreatedBy = _session.UserId,
                    UpdatedBy = _session.UserId
                };
                await _recipes.InsertRecipeLineAsync(line, ct).ConfigureAwait(false);
            }

            // The view is built before the commit, in the same transaction, so it includes the new
            // version and its lines.
            var view = await BuildViewAsync(product, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("{UserId} kullanıcısı {ProductId} ürününün {Version}. reçete sürümünü oluşturdu.",
                _session.UserId, productId, version);
            return Result.Success(view);
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps a cancelled ct from stopping the rollback when the
            // failure came from cancellation.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Reçete kaydedilemedi: {ProductId}", productId);
            return Result.Failure<ProductRecipeView>(Error.Unexpected("Reçete kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    private async Task<ProductRecipeView> BuildViewAsync(RecipeProductRef product, CancellationToken ct)
    {
        // Loads every version of the product, then the lines of all those versions in a single
        // call. The lines query is skipped when the product has no recipes.
        var all = await _recipes.ListRecipesByProductAsync(product.Id, ct).ConfigureAwait(false);
        var lines = all.Count == 0
            ? new List<RecipeLine>()
            : (await _recipes.ListLinesByRecipeIdsAsync(all.Select(r => r.Id).ToList(), ct).ConfigureAwait(false)).ToList();

        // The first recipe with IsActive set becomes the active view. With none active, activeView
        // stays null and only the summaries are returned.
        var active = all.FirstOrDefault(r => r.IsActive);
        RecipeVersionView? activeView = null;
        if (active is not null)
        {
            var activeLines = lines.Where(l => l.RecipeId == active.Id).OrderBy(l => l.SortOrder).ToList();
            // Names are resolved only for the active version's lines. An ingredient with no
            // matching product ref gets an empty name.
            var names = (await _recipes.ListProductRefsAsync(activeLines.Select(l => l.IngredientProductId).Distinct().ToList(), ct)
                    .ConfigureAwait(false))
                .ToDictionary(p => p.Id, p => p.Name);
            // Each active line also carries RecipeRules.PerPortion, computed from the line and the
            // active version's YieldQuantity.
            activeView = new RecipeVersionView(
                active.Id, active.Version, true, active.YieldQuantity, active.Note,
                active.CreatedAtUtc, active.CreatedBy,
                activeLines.Select(l => new RecipeLineView(
                    l.Id, l.IngredientProductId, names.GetValueOrDefault(l.IngredientProductId, string.Empty),
                    l.Quantity, l.UnitId, l.ConversionFactor, l.WastePercent, l.SortOrder,
                    RecipeRules.PerPortion(l, active.YieldQuantity))).ToList());
        }

        // Counts lines per recipe. GetValueOrDefault gives 0 for a version that has no lines.
        var counts = lines.GroupBy(l => l.RecipeId).ToDictionary(g => g.Key, g => g.Count());
        // Version summaries are listed with the highest version number first.
        return new ProductRecipeView(
            product.Id, product.Name, product.ConsumptionPolicy,
            activeView,
            all.OrderByDescending(r => r.Version)
               .Select(r => new RecipeVersionSummary(r.Id, r.Version, r.IsActive, r.YieldQuantity, r.Note,
                                                     r.CreatedAtUtc, counts.GetValueOrDefault(r.Id)))
               .ToList());
    }

    /// <summary>
    /// Used only for failures found after BeginAsync, so the open transaction is rolled back before
    /// the error is returned.
    /// </summary>
    private async Task<Result<ProductRecipeView>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<ProductRecipeView>(error);
    }
}
