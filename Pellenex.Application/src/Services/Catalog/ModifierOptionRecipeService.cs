/*
 * Defines validation rules for product recipes and for the extra-consumption lines of modifier
 * options, and a service that reads or changes a product's consumption policy (Direct, Recipe or
 * None). Each rule method returns the first failed check as a validation error, or null when the
 * input passes, so the order of checks decides which message the caller sees. The service opens a
 * ReadCommitted unit of work for every database read or write. A read is always rolled back, and a
 * change is committed only after the product exists and nested-recipe rules hold.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Catalog;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Değişken modifier seçeneğine bağlı ek reçete satırları yönetimi.</summary>
public sealed record ModifierOptionRecipeLinesView(Guid ModifierOptionId, IReadOnlyList<ModifierOptionRecipeLineView> Lines);

/// <summary>Reçete ve ek tüketim satırı doğrulama kuralları.</summary>
public static class RecipeRules
{
    /// <summary>Bir reçetedeki en fazla satır sayısı.</summary>
    public const int MaxLines = 100;

    /// <summary>Reçete notunun en fazla karakter sayısı.</summary>
    public const int MaxNoteLength = 500;

    /// <summary>Versiyon girdisini doğrular (ürün kimliği self-kontrol için gerekli).</summary>
    public static Error? ValidateVersion(Guid productId, RecipeVersionInput input)
    {
        // A null yield skips this check. A given yield must be positive with at most 4 decimal
        // places.
        if (input.YieldQuantity is { } y && (y <= 0 || !QuantityRules.HasValidScale(y)))
        {
            return Error.Validation("Reçete verimi sıfırdan büyük ve en fazla 4 ondalık basamaklı olmalıdır.");
        }
        // A null note makes the comparison null, which counts as false, so a missing note passes.
        // Only the trimmed length is limited.
        if (input.Note?.Trim().Length > MaxNoteLength)
        {
            return Error.Validation($"Reçete notu en fazla {MaxNoteLength} karakter olabilir.");
        }
        var lines = input.Lines;
        if (lines is null || lines.Count == 0)
        {
            return Error.Validation("Reçetede en az bir malzeme olmalıdır.");
        }
        if (lines.Count > MaxLines)
        {
            return Error.Validation($"Reçetede en fazla {MaxLines} malzeme olabilir.");
        }
        // The emptiness check runs before the self-reference check, so a blank ingredient reports
        // "must be selected" rather than any later error.
        if (lines.Any(l => l.IngredientProductId == Guid.Empty))
        {
            return Error.Validation("Malzeme seçilmelidir.");
        }
        if (lines.Any(l => l.IngredientProductId == productId))
        {
            return Error.Validation("Ürün kendi reçetesinde malzeme olamaz.");
        }
        // Duplicates are found by comparing counts, e.g. ids [A, B, A] give 2 distinct against 3
        // lines and fail.
        if (lines.Select(l => l.IngredientProductId).Distinct().Count() != lines.Count)
        {
            return Error.Validation("Aynı malzeme reçetede iki kez yer alamaz.");
        }
        if (lines.Any(l => l.Quantity <= 0 || !QuantityRules.HasValidScale(l.Quantity)))
        {
            return Error.Validation("Malzeme miktarı sıfırdan büyük ve en fazla 4 ondalık basamaklı olmalıdır.");
        }
        // Rounding to 6 places changes a factor with more digits, e.g. 0.1234567 becomes 0.123457
        // and fails, while 0.5 stays equal and passes.
        if (lines.Any(l => l.ConversionFactor is { } cf && (cf <= 0 || decimal.Round(cf, 6) != cf)))
        {
            return Error.Validation("Birim dönüşüm katsayısı sıfırdan büyük ve en fazla 6 ondalık basamaklı olmalıdır.");
        }
        if (lines.Any(l => l.WastePercent is { } w && (w < 0 || w > 100 || !QuantityRules.HasValidScale(w))))
        {
            return Error.Validation("Fire yüzdesi 0 ile 100 arasında olmalıdır.");
        }
        return null;
    }

    /// <summary>Modifier seçeneği reçete satır listesini doğrular.</summary>
    public static Error? ValidateOptionLines(IReadOnlyList<ModifierOptionRecipeLineInput>? lines)
    {
        // An empty list passes, unlike a recipe version. Only a null list is rejected.
        if (lines is null)
        {
            return Error.Validation("Satır listesi zorunlu.");
        }
        if (lines.Count > MaxLines)
        {
            return Error.Validation($"En fazla {MaxLines} ek tüketim satırı olabilir.");
        }
        if (lines.Any(l => l.IngredientProductId == Guid.Empty))
        {
            return Error.Validation("Malzeme seçilmelidir.");
        }
        if (lines.Select(l => l.IngredientProductId).Distinct().Count() != lines.Count)
        {
            return Error.Validation("Aynı malzeme iki kez yer alamaz.");
        }
        // Only zero is rejected here, so negative extra-consumption quantities pass the sign
        // check.
        if (lines.Any(l => l.Quantity == 0 || !QuantityRules.HasValidScale(l.Quantity)))
        {
            return Error.Validation("Ek tüketim miktarı sıfır olamaz ve en fazla 4 ondalık basamaklı olmalıdır.");
        }
        return null;
    }

    /// <summary>
    /// Bulunan ürünler için malzeme kurallarını doğrular (var olma, iç içe reçete, stok takibi).
    /// </summary>
    public static Error? ValidateIngredients(IReadOnlyCollection<Guid> ingredientIds, IReadOnlyList<RecipeProductRef> found)
    {
        // Deleted products are dropped before the lookup, so a deleted ingredient reads as not
        // found. ToDictionary throws if two non-deleted refs share an Id.
        var byId = found.Where(p => !p.IsDeleted).ToDictionary(p => p.Id);
        if (ingredientIds.Any(id => !byId.ContainsKey(id)))
        {
            return Error.Validation("Malzemelerden biri bulunamadı.");
        }
        // The indexer is safe because the check above has proved every id is in the dictionary.
        // The first ingredient whose own policy is Recipe is named in the error.
        var nested = ingredientIds.Select(id => byId[id]).FirstOrDefault(p => p.ConsumptionPolicy == "Recipe");
        if (nested is not null)
        {
            return Error.Validation("'" + nested.Name + "' reçeteli bir ürün; iç içe reçete desteklenmez.");
        }
        // Stock tracking is decided from the id alone through StockPolicy, with no use of the
        // loaded product data.
        if (ingredientIds.Any(id => !StockPolicy.IsStockTracked(id)))
        {
            return Error.Validation("Stok dışı kalem malzeme olamaz.");
        }
        return null;
    }

    /// <summary>Bir satırın 1 porsiyon içindeki tüketim miktarı.</summary>
    public static decimal PerPortion(RecipeLine line, decimal yieldQuantity) =>
        decimal.Round(
            line.Quantity * line.ConversionFactor * (1m + line.WastePercent / 100m) / yieldQuantity,
            4,
            MidpointRounding.AwayFromZero);
}

/// <summary>Ürün tüketim politikası (Direct/Recipe/None) yönetimi.</summary>
public sealed class ConsumptionPolicyService(
    IUnitOfWork uow,
    IRecipeRepository recipes,
    IPosSession session,
    ILogger<ConsumptionPolicyService> logger)
{
    /// <summary>Bir ürünün tüketim politikasını döner.</summary>
    public async Task<Result<ConsumptionPolicyView>> GetAsync(Guid productId, CancellationToken ct = default)
    {
        // The transaction is opened only to read. The finally block rolls it back on every path,
        // so nothing is ever committed here.
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var refs = await recipes.ListProductRefsAsync(new[] { productId }, ct).ConfigureAwait(false);
            // Deleted refs are ignored, and SingleOrDefault throws if more than one non-deleted
            // ref comes back for the id.
            var product = refs.SingleOrDefault(p => !p.IsDeleted);
            return product is null
                ? Result.Failure<ConsumptionPolicyView>(new Error("not_found", "Ürün bulunamadı."))
                : Result.Success(new ConsumptionPolicyView(productId, product.ConsumptionPolicy));
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Bir ürünün tüketim politikasını değiştirir. <c>Recipe</c>'e alma yalnızca başka bir ürünün
    /// reçetesinde malzeme olarak kullanılmayan ürün için geçerlidir.
    /// </summary>
    public async Task<Result<ConsumptionPolicyView>> SetAsync(Guid productId, string policy, CancellationToken ct = default)
    {
        var normalized = policy?.Trim();
        // Validation runs before any transaction is opened, so invalid input never touches the
        // unit of work.
        if (!ConsumptionPolicies.IsValid(normalized))
        {
            return Result.Failure<ConsumptionPolicyView>(
                Error.Validation("Tüketim politikası Direct, Recipe veya None olmalıdır."));
        }
        // A product that is not stock-tracked may only be set to Direct. Setting it to Recipe or
        // None is refused.
        if (!StockPolicy.IsStockTracked(productId) && normalized != "Direct")
        {
            return Result.Failure<ConsumptionPolicyView>(Error.Validation("Çeşitli ürünün politikası değiştirilemez."));
        }
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var refs = await recipes.ListProductRefsAsync(new[] { productId }, ct).ConfigureAwait(false);
            var product = refs.SingleOrDefault(p => !p.IsDeleted);
            if (product is null)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ConsumptionPolicyView>(new Error("not_found", "Ürün bulunamadı."));
            }

            // The used-as-ingredient query runs only when the product is moving into Recipe from
            // another policy. Re-saving Recipe skips it.
            if (normalized == "Recipe"
                && product.ConsumptionPolicy != "Recipe"
                && await recipes.IsUsedAsIngredientAsync(productId, ct).ConfigureAwait(false))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ConsumptionPolicyView>(Error.Validation(
                    "Bu ürün bir reçetede malzeme olarak kullanılıyor; reçeteli yapılamaz (iç içe reçete desteklenmez)."));
            }

            // The write happens only when the policy actually changes. The commit and the log
            // entry still happen when it is unchanged.
            if (product.ConsumptionPolicy != normalized)
            {
                await recipes.SetConsumptionPolicyAsync(productId, normalized, session.UserId, ct).ConfigureAwait(false);
            }
            await uow.CommitAsync(ct).ConfigureAwait(false);
            logger.LogInformation(
                "{UserId} kullanıcısı {ProductId} ürününün tüketim politikasını {Old} → {New} yaptı.",
                session.UserId, productId, product.ConsumptionPolicy, normalized);
            return Result.Success(new ConsumptionPolicyView(productId, normalized));
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback run even when the failure came from a
            // cancelled ct. The caller gets a generic error, and the exception goes only to the
            // log.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            logger.LogError(ex, "Tüketim politikası kaydedilemedi: {ProductId}", productId);
            return Result.Failure<ConsumptionPolicyView>(Error.Unexpected("Tüketim politikası kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }
}
