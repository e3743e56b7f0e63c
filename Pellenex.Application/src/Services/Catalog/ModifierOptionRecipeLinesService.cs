/*
 * Reads and fully replaces the extra consumption lines attached to a modifier option, running each
 * call inside its own unit-of-work transaction. GetAsync opens a read-committed transaction,
 * checks that the option exists, builds the view and rolls back in finally, since it writes
 * nothing. SetAsync checks the input rules first, then inside the transaction checks the option
 * and the ingredient products, replaces the stored lines, reads them back through BuildViewAsync
 * and commits. Failures found after the transaction opens go through FailAsync, and exceptions are
 * logged and returned as an unexpected error.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Seçeneğe bağlı reçetesiz ek tüketim satırları (süt, peynir, um): okuma ve tam-değiştir.</summary>
public sealed class ModifierOptionRecipeLinesService
{
    private readonly IUnitOfWork _uow;
    private readonly IRecipeRepository _recipes;
    private readonly IPosSession _session;
    private readonly ILogger<ModifierOptionRecipeLinesService> _logger;

    public ModifierOptionRecipeLinesService(IUnitOfWork uow, IRecipeRepository recipes, IPosSession session,
        ILogger<ModifierOptionRecipeLinesService> logger)
    {
        _uow = uow;
        _recipes = recipes;
        _session = session;
        _logger = logger;
    }

    /// <summary>Seçeneğin ek tüketim satırları. Seçenek yoksa not_found.</summary>
    public async Task<Result<ModifierOptionRecipeLinesView>> GetAsync(Guid optionId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (!await _recipes.ModifierOptionExistsAsync(optionId, ct).ConfigureAwait(false))
                return Result.Failure<ModifierOptionRecipeLinesView>(new Error("not_found", "Seçenek bulunamadı."));

            var view = await BuildViewAsync(optionId, ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        finally
        {
            // Rolling back in finally ends the read-only transaction on every path, including the
            // not_found return and any exception.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Seçeneğin aktif satırlarını tam değiştirir (upsert seçenek yoksa not_found).</summary>
    public async Task<Result<ModifierOptionRecipeLinesView>> SetAsync(Guid optionId,
        IReadOnlyList<ModifierOptionRecipeLineInput> lines, CancellationToken ct = default)
    {
        // Rule validation runs before BeginAsync, so malformed input returns without opening a
        // transaction.
        var rulesError = RecipeRules.ValidateOptionLines(lines);
        if (rulesError is not null)
            return Result.Failure<ModifierOptionRecipeLinesView>(rulesError);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (!await _recipes.ModifierOptionExistsAsync(optionId, ct).ConfigureAwait(false))
                return await FailAsync(new Error("not_found", "Seçenek bulunamadı."), ct).ConfigureAwait(false);

            // An empty list skips the ingredient lookup but still reaches
            // ReplaceModifierOptionLinesAsync, so the option's stored lines are replaced by none.
            if (lines.Count > 0)
            {
                var ids = lines.Select(l => l.IngredientProductId).ToList();
                var refs = await _recipes.ListProductRefsAsync(ids, ct).ConfigureAwait(false);
                var error = RecipeRules.ValidateIngredients(ids, refs);
                if (error is not null)
                    return await FailAsync(error, ct).ConfigureAwait(false);
            }

            // A null SortOrder falls back to the input position: inputs with SortOrder null, 5,
            // null are stored as 0, 5, 2.
            var entities = lines.Select((l, i) => new ModifierOptionRecipeLine
            {
                ModifierOptionId = optionId,
                IngredientProductId = l.IngredientProductId,
                Quantity = l.Quantity,
                SortOrder = l.SortOrder ?? i,
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId
            }).ToList();

            await _recipes.ReplaceModifierOptionLinesAsync(optionId, entities, _session.UserId, ct).ConfigureAwait(false);
            // The view is built before the commit, inside the same transaction, so it reads back
            // the lines that were just replaced.
            var view = await BuildViewAsync(optionId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps a cancelled ct from stopping the rollback when the
            // failure itself came from cancellation.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Seçenek ek tüketimi kaydedilemedi: {OptionId}", optionId);
            return Result.Failure<ModifierOptionRecipeLinesView>(
                Error.Unexpected("Seçenek ek tüketimi kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Loads the option's lines, skips the product lookup when there are none, and orders the lines
    /// by SortOrder. An ingredient with no matching product ref shows an empty name.
    /// </summary>
    private async Task<ModifierOptionRecipeLinesView> BuildViewAsync(Guid optionId, CancellationToken ct)
    {
        var lines = await _recipes.ListModifierOptionLinesAsync(new[] { optionId }, ct).ConfigureAwait(false);
        var names = lines.Count == 0
            ? new Dictionary<Guid, string>()
            : (await _recipes.ListProductRefsAsync(lines.Select(l => l.IngredientProductId).Distinct().ToList(), ct)
                    .ConfigureAwait(false))
                .ToDictionary(p => p.Id, p => p.Name);
        return new ModifierOptionRecipeLinesView(optionId,
            lines.OrderBy(l => l.SortOrder)
                .Select(l => new ModifierOptionRecipeLineView(l.Id, l.IngredientProductId,
                    names.GetValueOrDefault(l.IngredientProductId, string.Empty), l.Quantity, l.SortOrder))
                .ToList());
    }

    /// <summary>
    /// Used only for failures found after BeginAsync, so the open transaction is rolled back before
    /// the error is returned.
    /// </summary>
    private async Task<Result<ModifierOptionRecipeLinesView>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<ModifierOptionRecipeLinesView>(error);
    }
}
