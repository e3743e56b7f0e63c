/*
 * Works out how restaurant sale lines deplete stock and writes that depletion, or its reversal, to
 * stock movements and a per-line consumption ledger. PinAsync stamps each item's consumption
 * policy and active recipe id. SnapshotModifierConsumptionAsync and StampModifierConsumption copy
 * modifier option ingredient lines onto modifiers. ConsumeAsync reads those stamped values to plan
 * ingredient quantities and writes Out movements plus ledger rows. ReverseAsync reads the ledger
 * back and writes In movements with negative Reversed rows. Both end by recomputing stock levels
 * for every touched branch, warehouse and product key in one sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Sales;

internal static class RestaurantStockConsumption
{
    /// <summary>
    /// Mutates the given items in place, setting ConsumptionPolicy and RecipeId from the current
    /// product refs and active recipes; nothing is returned.
    /// </summary>
    public static async System.Threading.Tasks.Task PinAsync(
        IReadOnlyList<SaleItem> items,
        IRecipeRepository recipes,
        System.Threading.CancellationToken ct)
    {
        // A null repository or an empty list leaves every item's policy and recipe id exactly as
        // they were.
        if (recipes is null || items.Count == 0) return;

        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var refs = (await recipes.ListProductRefsAsync(productIds, ct).ConfigureAwait(false))
            .ToDictionary(p => p.Id);

        // Recipe products are versioned: pin the active version now so later recipe edits
        // never rewrite how an already-sent line depletes stock. Direct products pin nothing.
        var recipeProductIds = refs.Values
            .Where(p => p.ConsumptionPolicy == ConsumptionPolicies.Recipe)
            .Select(p => p.Id)
            .ToList();
        // With no recipe products the repository is not called, and the empty map gives every item
        // a null RecipeId.
        var activeRecipes = recipeProductIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await recipes.GetActiveRecipeIdsAsync(recipeProductIds, ct).ConfigureAwait(false);

        foreach (var item in items)
        {
            // An item whose product is missing from the refs is treated as Direct.
            var policy = refs.TryGetValue(item.ProductId, out var product)
                ? product.ConsumptionPolicy
                : ConsumptionPolicies.Direct;
            item.ConsumptionPolicy = policy;
            // A Recipe item without an active recipe keeps a null RecipeId, which ConsumeAsync
            // later records as a MissingRecipe row.
            item.RecipeId = policy == ConsumptionPolicies.Recipe
                            && activeRecipes.TryGetValue(item.ProductId, out var recipeId)
                ? recipeId
                : null;
        }
    }

    // Serializes, per modifier option, the ingredient lines it consumes so a sent modifier keeps
    // the option's consumption as it was at send time. Only recipe lines take part.
    public static async System.Threading.Tasks.Task<IReadOnlyDictionary<Guid, string>> SnapshotModifierConsumptionAsync(
        IReadOnlyList<(SaleItem Item, IReadOnlyList<Guid> OptionIds)> lines,
        IRecipeRepository recipes,
        System.Threading.CancellationToken ct)
    {
        // A null repository yields an empty map, so StampModifierConsumption then stamps nothing.
        if (recipes is null) return new Dictionary<Guid, string>();

        // Options are kept only from lines whose effective policy is Recipe, so the items'
        // policies must already be set; Distinct means an option shared by several lines is
        // fetched and serialized once.
        var optionIds = lines
            .Where(l => ConsumptionPolicies.Effective(l.Item.ConsumptionPolicy) == ConsumptionPolicies.Recipe)
            .SelectMany(l => l.OptionIds)
            .Distinct()
            .ToList();
        if (optionIds.Count == 0) return new Dictionary<Guid, string>();

        var byOption = (await recipes.ListModifierOptionLinesAsync(optionIds, ct).ConfigureAwait(false))
            .GroupBy(l => l.ModifierOptionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Every requested option gets an entry, even one with no recipe lines: for options A and B
        // where only A has lines, B maps to the serialization of an empty list.
        return optionIds.ToDictionary(
            id => id,
            id => ModifierConsumptionSnapshot.Serialize(
                byOption.TryGetValue(id, out var optionLines) ? optionLines : new List<ModifierOptionRecipeLine>()));
    }

    /// <summary>
    /// Copies the option's snapshot onto the modifier only for a Recipe line that has an entry;
    /// otherwise ConsumptionSnapshot is left untouched.
    /// </summary>
    public static void StampModifierConsumption(
        SaleItem item,
        SaleItemModifier modifier,
        IReadOnlyDictionary<Guid, string> snapshots)
    {
        if (ConsumptionPolicies.Effective(item.ConsumptionPolicy) == ConsumptionPolicies.Recipe
            && snapshots.TryGetValue(modifier.OptionId, out var snapshot))
            modifier.ConsumptionSnapshot = snapshot;
    }

    /// <summary>
    /// Overload that passes ConsumptionDeps built from three nulls and no user id.
    /// </summary>
    public static System.Threading.Tasks.Task ConsumeAsync(
        Sale sale,
        IEnumerable<SaleItem> sentItems,
        IStockMovementRepository movements,
        IStockLevelRepository stockLevels,
        IClock clock,
        System.Threading.CancellationToken ct)
        => ConsumeAsync(sale, sentItems, movements, stockLevels, clock,
            new ConsumptionDeps(null, null, null), null, ct);

    public static async System.Threading.Tasks.Task ConsumeAsync(
        Sale sale,
        IEnumerable<SaleItem> sentItems,
        IStockMovementRepository movements,
        IStockLevelRepository stockLevels,
        IClock clock,
        ConsumptionDeps deps,
        Guid? userId,
        System.Threading.CancellationToken ct)
    {
        // Combo header lines are dropped before either mode, so they never create movements or
        // ledger rows here.
        var items = sentItems.Where(i => !i.IsComboHeader).ToList();
        var affectedStock = new List<(Guid BranchId, Guid ProductId, Guid WarehouseId)>();

        // Without the ledger dependencies every stock-tracked product depletes itself one to one.
        if (!deps.Enabled)
        {
            foreach (var item in items)
            {
                if (!StockPolicy.IsStockTracked(item.ProductId)) continue;
                await movements.InsertAsync(new StockMovement
                {
                    BranchId = sale.BranchId,
                    ProductId = item.ProductId,
                    WarehouseId = sale.WarehouseId,
                    Type = StockMovementType.Out,
                    Quantity = -item.Quantity,
                    RefDocumentType = RefDocumentType.Sale,
                    RefDocumentId = sale.Id,
                    OccurredAtUtc = clock.UtcNow
                }, ct).ConfigureAwait(false);
                affectedStock.Add((sale.BranchId, item.ProductId, sale.WarehouseId));
            }
            // Keys are not de-duplicated in this mode, so a product sold on two lines is
            // recomputed twice.
            await RecomputeAsync(affectedStock, stockLevels, ct, distinct: false).ConfigureAwait(false);
            return;
        }

        var recipes = deps.Recipes;
        var consumptions = deps.Consumptions;
        if (items.Count == 0) return;

        // A line that already has a consumption event in the ledger is never depleted again.
        var existing = await consumptions.ListBySaleItemIdsAsync(items.Select(i => i.Id).ToList(), ct).ConfigureAwait(false);
        // Only rows whose status counts as an event mark a line consumed; a line with other rows
        // stays pending.
        var consumedItemIds = existing
            .Where(c => SaleItemConsumptionStatuses.IsEvent(c.Status))
            .Select(c => c.SaleItemId)
            .ToHashSet();
        var pending = items.Where(i => !consumedItemIds.Contains(i.Id)).ToList();
        if (pending.Count == 0) return;

        // Recipe ids come from every pending line that has one, and each recipe and its lines are
        // fetched once.
        var recipeIds = pending
            .Where(i => i.RecipeId.HasValue)
            .Select(i => i.RecipeId!.Value)
            .Distinct()
            .ToList();
        var recipesById = recipeIds.Count == 0
            ? new Dictionary<Guid, Recipe>()
            : (await recipes.ListRecipesByIdsAsync(recipeIds, ct).ConfigureAwait(false))
                .ToDictionary(r => r.Id);
        var linesByRecipe = recipeIds.Count == 0
            ? new Dictionary<Guid, List<RecipeLine>>()
            : (await recipes.ListLinesByRecipeIdsAsync(recipeIds, ct).ConfigureAwait(false))
                .GroupBy(l => l.RecipeId)
                .ToDictionary(g => g.Key, g => g.ToList());

        // Modifiers are loaded only for lines that are both pinned to a recipe and under the
        // Recipe policy.
        var recipeItemIds = pending
            .Where(i => i.RecipeId.HasValue && ConsumptionPolicies.Effective(i.ConsumptionPolicy) == ConsumptionPolicies.Recipe)
            .Select(i => i.Id)
            .ToList();
        var modifiersByItem = new Dictionary<Guid, List<SaleItemModifier>>();
        if (recipeItemIds.Count > 0 && deps.ItemModifiers is not null)
        {
            foreach (var m in await deps.ItemModifiers.ListBySaleItemIdsAsync(recipeItemIds, ct).ConfigureAwait(false))
            {
                if (!modifiersByItem.TryGetValue(m.SaleItemId, out var list))
                    modifiersByItem[m.SaleItemId] = list = [];
                list.Add(m);
            }
        }

        // The option ids returned by OptionsNeedingLive are fetched with their current lines, and
        // Resolve receives them alongside each line's modifiers.
        var liveOptionIds = ModifierConsumptionSnapshot.OptionsNeedingLive(modifiersByItem.Values.SelectMany(x => x));
        var liveOptionLines = liveOptionIds.Count == 0
            ? new Dictionary<Guid, List<ModifierOptionRecipeLine>>()
            : (await recipes.ListModifierOptionLinesAsync(liveOptionIds, ct).ConfigureAwait(false))
                .GroupBy(l => l.ModifierOptionId)
                .ToDictionary(g => g.Key, g => g.ToList());

        // A step with a null ingredient writes a ledger row but never a stock movement.
        var plan = new List<(SaleItem Item, Guid? IngredientId, decimal Quantity, Guid? RecipeId, string Status)>();
        foreach (var item in pending)
        {
            var policy = ConsumptionPolicies.Effective(item.ConsumptionPolicy);
            // A None line gets neither a movement nor a ledger row.
            if (policy == "None") continue;

            if (policy == ConsumptionPolicies.Recipe)
            {
                // A Recipe line with no pinned recipe, or one not found, becomes a single
                // MissingRecipe step with zero quantity and no ingredient.
                if (item.RecipeId is not { } recipeId || !recipesById.TryGetValue(recipeId, out var recipe))
                {
                    plan.Add((item, null, 0m, null, "MissingRecipe"));
                    continue;
                }

                IReadOnlyList<ModifierOptionRecipeLine> modifierLines = modifiersByItem.TryGetValue(item.Id, out var modifiers)
                    ? ModifierConsumptionSnapshot.Resolve(modifiers, liveOptionLines)
                    : Array.Empty<ModifierOptionRecipeLine>();
                // A recipe without lines passes an empty list, so only the modifier lines can
                // contribute ingredients.
                var recipeLines = linesByRecipe.TryGetValue(recipeId, out var found) ? found : new List<RecipeLine>();
                // Compute receives the line quantity, the recipe yield and both line sets; each
                // ingredient and quantity pair it yields becomes its own Consumed step.
                foreach (var (ingredientId, quantity) in RecipeConsumptionCalculator.Compute(
                             item.Quantity, recipe.YieldQuantity, recipeLines, modifierLines))
                    plan.Add((item, ingredientId, quantity, recipeId, "Consumed"));
            }
            else if (StockPolicy.IsStockTracked(item.ProductId))
            {
                // A stock-tracked non-recipe product depletes itself one to one; an untracked one
                // gets no step and no ledger row.
                plan.Add((item, item.ProductId, item.Quantity, null, "Consumed"));
            }
        }
        if (plan.Count == 0) return;

        var ingredientIds = plan
            .Where(p => p.IngredientId.HasValue)
            .Select(p => p.IngredientId!.Value)
            .Distinct()
            .ToList();
        // Unit cost is each ingredient's LastPurchasePrice read at this moment and may be null.
        var costs = ingredientIds.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : (await recipes.ListProductRefsAsync(ingredientIds, ct).ConfigureAwait(false))
                .ToDictionary(p => p.Id, p => p.LastPurchasePrice);

        var now = clock.UtcNow;
        // All ledger rows written for one line share one event id.
        var eventIds = new Dictionary<Guid, Guid>();
        foreach (var step in plan)
        {
            // The event id is keyed by sale item, so all steps of one line share one id.
            if (!eventIds.TryGetValue(step.Item.Id, out var eventId))
                eventIds[step.Item.Id] = eventId = Guid.NewGuid();

            // A missing ref or null price leaves the cost null, and the ledger row then records
            // CostSource Unknown.
            decimal? unitCost = step.IngredientId is { } costProductId && costs.TryGetValue(costProductId, out var cost)
                ? cost
                : null;

            Guid? movementId = null;
            // Only steps with an ingredient and a positive quantity move stock; the others leave
            // StockMovementId null.
            if (step.IngredientId is { } ingredientId && step.Quantity > 0)
            {
                var movement = new StockMovement
                {
                    Id = Guid.NewGuid(),
                    BranchId = sale.BranchId,
                    ProductId = ingredientId,
                    WarehouseId = sale.WarehouseId,
                    Type = StockMovementType.Out,
                    Quantity = -step.Quantity,
                    UnitCost = unitCost,
                    RefDocumentType = RefDocumentType.Sale,
                    RefDocumentId = sale.Id,
                    OccurredAtUtc = now,
                    CreatedBy = userId,
                    UpdatedBy = userId
                };
                await movements.InsertAsync(movement, ct).ConfigureAwait(false);
                movementId = movement.Id;
                affectedStock.Add((sale.BranchId, ingredientId, sale.WarehouseId));
            }

            // Every step writes one ledger row; LineQuantity stores the line's quantity at
            // consumption so ReverseAsync can reverse it in portions.
            await consumptions.InsertAsync(new SaleItemConsumption
            {
                SaleItemId = step.Item.Id,
                EventId = eventId,
                IngredientProductId = step.IngredientId,
                Quantity = step.Quantity,
                LineQuantity = step.Item.Quantity,
                UnitCost = unitCost,
                CostSource = unitCost is null ? "Unknown" : "LastPurchase",
                StockMovementId = movementId,
                RecipeId = step.RecipeId,
                Status = step.Status,
                OccurredAtUtc = now,
                CreatedBy = userId,
                UpdatedBy = userId
            }, ct).ConfigureAwait(false);
        }

        // Each touched key is recomputed once, after all movements are inserted.
        await RecomputeAsync(affectedStock, stockLevels, ct, distinct: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts back stock for a reduction of the line by quantity from quantityBefore, working from
    /// the ledger where one exists.
    /// </summary>
    public static async System.Threading.Tasks.Task ReverseAsync(
        Sale sale,
        SaleItem item,
        decimal quantity,
        decimal quantityBefore,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IClock clock,
        Guid? userId,
        ISaleItemConsumptionRepository consumptions,
        System.Threading.CancellationToken ct)
    {
        var policy = ConsumptionPolicies.Effective(item.ConsumptionPolicy);
        if (policy == "None") return;

        // The item's ledger and its split origin's are locked before any ledger read.
        if (consumptions is not null)
            await LockLedgerAsync(new[] { item }, consumptions, ct).ConfigureAwait(false);

        IReadOnlyList<SaleItemConsumption> ledger = consumptions is null
            ? Array.Empty<SaleItemConsumption>()
            : await consumptions.ListBySaleItemIdsAsync(new[] { item.Id }, ct).ConfigureAwait(false);

        // A split line without a ledger of its own reverses against the line it was split from.
        var ledgerItemId = item.Id;
        var usingOrigin = false;
        // usingOrigin becomes true only when the origin line actually has ledger rows.
        if (ledger.Count == 0 && item.SplitFromSaleItemId is { } originId && consumptions is not null)
        {
            ledger = await consumptions.ListBySaleItemIdsAsync(new[] { originId }, ct).ConfigureAwait(false);
            ledgerItemId = originId;
            usingOrigin = ledger.Count > 0;
        }

        // A Direct line with no ledger falls back to RestoreStockAsync; any other policy with no
        // ledger reverses nothing.
        if (policy == ConsumptionPolicies.Direct && ledger.Count == 0)
        {
            await SaleAdjustmentOperations.RestoreStockAsync(sale, item, quantity, movements, levels, clock, userId, ct)
                .ConfigureAwait(false);
            return;
        }
        if (ledger.Count == 0) return;

        // With quantityBefore 4 and quantity 1 the ratio is 0.25; a full or larger removal, or a
        // non-positive quantityBefore, gives 1.
        var ratio = quantityBefore <= 0 || quantity >= quantityBefore ? 1m : quantity / quantityBefore;
        var now = clock.UtcNow;
        var affected = new List<(Guid BranchId, Guid ProductId, Guid WarehouseId)>();

        // Rows without an ingredient, such as MissingRecipe rows, are skipped; ingredients are
        // handled in ascending id order.
        foreach (var group in ledger
                     .Where(r => r.IngredientProductId.HasValue)
                     .GroupBy(r => r.IngredientProductId!.Value)
                     .OrderBy(g => g.Key))
        {
            // Net is consumed minus earlier reversals, since reversal rows are negative; an
            // ingredient already fully returned is skipped.
            var net = group.Sum(r => r.Quantity);
            if (net <= 0) continue;

            // A positive net needs a positive row, which this file writes only as Consumed; that
            // row supplies the event id, cost, cost source and recipe id for the reversal.
            var source = group.First(r => r.Status == "Consumed");
            var consumed = group.Where(r => r.Status == "Consumed").Sum(r => r.Quantity);
            decimal? reversedPortions = null;
            decimal back;

            if (source.LineQuantity is { } lineQuantity && lineQuantity > 0)
            {
                // Portion mode: 6 consumed over a line quantity of 3 with 1 removed gives back 2.
                back = decimal.Round(consumed * quantity / lineQuantity, 4, MidpointRounding.AwayFromZero);
                // The last portion takes whatever is left, so rounding never strands stock.
                var reversals = group.Where(r => r.Status == "Reversed").ToList();
                // With 1 consumed over 3, two earlier portions return 0.3333 each; the third has 2
                // + 1 ≥ 3, so back becomes 1 − 0.6666 = 0.3334.
                if (reversals.All(r => r.LineQuantity.HasValue)
                    && reversals.Sum(r => r.LineQuantity!.Value) + quantity >= lineQuantity)
                    back = consumed + reversals.Sum(r => r.Quantity);
                // The reversal row records the portions removed so later calls can detect the last
                // portion.
                reversedPortions = quantity;
            }
            else
            {
                // Rows without a line quantity are never reversed through an origin line's ledger;
                // the ratio applies only to this line's own rows.
                if (usingOrigin) continue;
                // Ratio mode: net 5 with ratio 0.25 gives back 1.25.
                back = ratio == 1m ? net : decimal.Round(net * ratio, 4, MidpointRounding.AwayFromZero);
            }

            // Clamping keeps the return between zero and what is still outstanding, so stock is
            // never over-returned.
            back = Math.Max(0m, Math.Min(back, net));
            // In portion mode a zero amount still writes a reversal row so the portion count stays
            // complete.
            if (back <= 0 && !reversedPortions.HasValue) continue;

            StockMovement? movement = null;
            if (back > 0)
            {
                movement = new StockMovement
                {
                    Id = Guid.NewGuid(),
                    BranchId = sale.BranchId,
                    ProductId = group.Key,
                    WarehouseId = sale.WarehouseId,
                    Type = StockMovementType.In,
                    Quantity = back,
                    UnitCost = source.UnitCost,
                    RefDocumentType = RefDocumentType.Sale,
                    RefDocumentId = sale.Id,
                    OccurredAtUtc = now,
                    CreatedBy = userId,
                    UpdatedBy = userId
                };
                await movements.InsertAsync(movement, ct).ConfigureAwait(false);
                affected.Add((sale.BranchId, group.Key, sale.WarehouseId));
            }

            // The reversal is booked against the line whose ledger was read, which is the origin
            // when usingOrigin is set, and carries the source's event id.
            await consumptions.InsertAsync(new SaleItemConsumption
            {
                SaleItemId = ledgerItemId,
                EventId = source.EventId,
                IngredientProductId = group.Key,
                Quantity = -back,
                LineQuantity = reversedPortions,
                UnitCost = source.UnitCost,
                CostSource = source.CostSource,
                StockMovementId = movement?.Id,
                RecipeId = source.RecipeId,
                Status = "Reversed",
                OccurredAtUtc = now,
                CreatedBy = userId,
                UpdatedBy = userId
            }, ct).ConfigureAwait(false);
        }

        await RecomputeAsync(affected, levels, ct, distinct: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects each line's id plus its split origin; with no ids the repository is not called.
    /// </summary>
    public static System.Threading.Tasks.Task LockLedgerAsync(
        IEnumerable<SaleItem> lines,
        ISaleItemConsumptionRepository consumptions,
        System.Threading.CancellationToken ct)
    {
        var ids = new HashSet<Guid>();
        foreach (var line in lines)
        {
            ids.Add(line.Id);
            if (line.SplitFromSaleItemId is { } originId)
                ids.Add(originId);
        }
        return ids.Count != 0
            ? consumptions.LockLedgerAsync(ids, ct)
            : System.Threading.Tasks.Task.CompletedTask;
    }

    public static bool AffectsStock(SaleItem item)
    {
        // Recipe lines always count as affecting stock, even without a pinned recipe; other
        // non-None lines depend on stock tracking.
        return ConsumptionPolicies.Effective(item.ConsumptionPolicy) switch
        {
            "None" => false,
            ConsumptionPolicies.Recipe => true,
            _ => StockPolicy.IsStockTracked(item.ProductId)
        };
    }

    /// <summary>
    /// Keys are recomputed in a fixed branch, warehouse, product order; distinct defaults to true.
    /// </summary>
    private static async System.Threading.Tasks.Task RecomputeAsync(
        List<(Guid BranchId, Guid ProductId, Guid WarehouseId)> affected,
        IStockLevelRepository levels,
        System.Threading.CancellationToken ct,
        bool distinct = true)
    {
        IEnumerable<(Guid BranchId, Guid ProductId, Guid WarehouseId)> keys = distinct ? affected.Distinct() : affected;
        foreach (var key in keys
                     .OrderBy(x => x.BranchId)
                     .ThenBy(x => x.WarehouseId)
                     .ThenBy(x => x.ProductId))
            await levels.RecomputeAsync(key.BranchId, key.ProductId, key.WarehouseId, ct).ConfigureAwait(false);
    }
}
