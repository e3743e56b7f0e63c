/*
 * Builds a portion-cost report for a date range: per-product sales revenue against consumption
 * cost, complimentary portions, waste and production runs. ExecuteAsync resolves the UTC window
 * and loads sale lines, sale-linked waste, manual waste and production runs. It then batches the
 * lookups for consumption rows, consumed void quantities and recipe unit costs, keyed by the sale
 * item ids it collected. Local functions pick each line's consumption rows and cost override and
 * pass them to PortionCostCalculator, whose results are summed per product, per waste entry and
 * into totals. All reads run inside one repeatable-read unit of work that is rolled back
 * afterwards.
 */
using System.Data;
using System.Linq;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

public sealed class PortionCostReportService
{
    private IUnitOfWork _uow;
    private IPortionCostReportRepository _report;
    private ISaleItemConsumptionRepository _consumptions;
    private IRecipeRepository _recipes;
    private IStockWasteRepository _waste;
    private IProductionRunRepository _runs;
    private readonly ReportPeriodResolver _periods;

    public PortionCostReportService(
        IUnitOfWork uow,
        IPortionCostReportRepository report,
        ISaleItemConsumptionRepository consumptions,
        IRecipeRepository recipes,
        IStockWasteRepository waste,
        IProductionRunRepository runs,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _report = report;
        _consumptions = consumptions;
        _recipes = recipes;
        _waste = waste;
        _runs = runs;
        // A null resolver falls back to ReportPeriodResolver.Default, so callers may omit it.
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<PortionCostReportView>> ExecuteAsync(
        DateOnly from, DateOnly to, string timezoneId, Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        // Repeatable read keeps the several queries below reading a consistent view; the
        // transaction is never committed, because the finally block rolls it back on every exit,
        // including the early failure return.
        await _uow.BeginAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            var period = await _periods.ResolveAsync(from, to, timezoneId, null, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            // A failed period resolution is passed through unchanged, and no data queries run.
            if (period.IsFailure)
            {
                return Result.Failure<PortionCostReportView>(period.Error);
            }

            var window = period.Value;
            var toUtc = window.EndUtc;
            var fromUtc = window.StartUtc;
            // Only paid sale lines are read, optionally narrowed to the resolved cash session; the
            // waste and production queries below use the time window alone.
            var lines = await _report.ListPaidSaleLinesAsync(fromUtc, toUtc, window.CashSessionId, ct).ConfigureAwait(false);
            var saleWaste = await _report.ListSaleLinkedWasteAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            var manualWaste = await _waste.ListAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            var production = await _runs.ListAsync(fromUtc, toUtc, ct).ConfigureAwait(false);

            // Collects every sale item id the evaluation may look up: the own ids of lines and
            // waste, plus the originals they were split from, so RowsFor can fall back to an
            // original's rows. For example, line A and line B split from A give {A, B}.
            var itemIds = lines.Select(l => l.SaleItemId)
                .Concat(saleWaste.Select(w => w.SaleItemId))
                .Concat(lines.Where(l => l.SplitFromSaleItemId.HasValue).Select(l => l.SplitFromSaleItemId!.Value))
                .Concat(saleWaste.Where(w => w.SplitFromSaleItemId.HasValue).Select(w => w.SplitFromSaleItemId!.Value))
                .Distinct().ToList();

            // Consumptions grouped by sale-item id in memory
            var rowsByItem = itemIds.Count == 0
                ? new Dictionary<Guid, List<SaleItemConsumption>>()
                : (await _consumptions.ListBySaleItemIdsAsync(itemIds, ct).ConfigureAwait(false))
                    .GroupBy(c => c.SaleItemId)
                    .ToDictionary(g => g.Key, g => g.ToList());

            // Void quantities already consumed, per sale item; both batched lookups are skipped
            // when there are no ids, leaving empty maps.
            var consumedVoids = itemIds.Count == 0
                ? new Dictionary<Guid, decimal>()
                : (await _report.ListConsumedVoidQuantitiesAsync(itemIds, ct).ConfigureAwait(false))
                    .ToDictionary(r => r.SaleItemId, r => r.Quantity);

            // Recipe unit costs from the current cost model (at most 3 queries: recipes, lines and products).
            var recipeIds = lines.Where(l => l.RecipeId.HasValue && !rowsByItem.ContainsKey(l.SaleItemId)).Select(l => l.RecipeId!.Value)
                .Concat(saleWaste.Where(w => w.RecipeId.HasValue && !rowsByItem.ContainsKey(w.SaleItemId)).Select(w => w.RecipeId!.Value))
                .Distinct().ToList();
            // Recipe costs are fetched only for lines and waste whose sale item has no consumption
            // rows under its own id; a recipe missing from the result maps to null in OverrideFor.
            var recipeUnitCosts = await RecipeUnitCostsAsync(recipeIds, ct).ConfigureAwait(false);

            // For non-Recipe effective policies the override is the product's current last
            // purchase price. For Recipe it is the recipe's current unit cost, or null when there
            // is no recipe id, the recipe was not priced, or its cost was incomplete.
            decimal? OverrideFor(string policy, Guid? recipeId, decimal? lastPurchasePrice)
            {
                if (Pellenex.Domain.Catalog.ConsumptionPolicies.Effective(policy) != "Recipe")
                {
                    return lastPurchasePrice;
                }
                return recipeId is { } id ? recipeUnitCosts.GetValueOrDefault(id) : null;
            }

            List<SaleItemConsumption> RowsFor(Guid saleItemId, Guid? splitFrom)
            {
                // A split line's own rows; falling back to the original id covers repriced splits
                // persisted without fresh consumption rows.
                if (!rowsByItem.TryGetValue(saleItemId, out var own))
                {
                    // The original's rows are reused only when each of its Consumed rows carries a
                    // positive LineQuantity; an original with no Consumed rows also passes,
                    // because All is true on an empty sequence. Otherwise the line is evaluated
                    // with no rows.
                    if (splitFrom.HasValue
                        && rowsByItem.TryGetValue(splitFrom.Value, out var original)
                        && original.Where(r => r.Status == "Consumed")
                            .All(r => r.LineQuantity is > 0))
                    {
                        return original; // share comes from the split line's quantity/item
                    }
                    return new List<SaleItemConsumption>();
                }
                return own;
            }

            // Item quantity is raised by voids already consumed under the same sale item id, not
            // the split-from id. For example, 2 on the line plus 1 consumed void passes 3, while
            // share stays 2 for a sale line.
            PortionCostCalculator.LineCost Evaluate(Guid saleItemId, Guid? splitFrom, decimal share, decimal itemQuantity,
                string policy, Guid productId, Guid? recipeId, decimal? lastPurchasePrice) =>
                PortionCostCalculator.Evaluate(RowsFor(saleItemId, splitFrom), share,
                    itemQuantity + consumedVoids.GetValueOrDefault(saleItemId), policy, productId, OverrideFor(policy, recipeId, lastPurchasePrice));

            var rows = new List<PortionCostProductRow>();
            foreach (var group in lines.GroupBy(l => l.ProductId))
            {
                // Complimentary lines count toward comp and compCost only, never toward sold,
                // revenue or cost, but their statuses still feed the product status.
                decimal sold = 0, revenue = 0, cost = 0, comp = 0, compCost = 0;
                // Estimates stay null until some line supplies one, so a product with no estimate
                // reports null rather than zero.
                decimal? estimated = null, compEstimated = null;
                var statuses = new List<string>();
                foreach (var line in group)
                {
                    var lc = Evaluate(line.SaleItemId, line.SplitFromSaleItemId, line.Quantity, line.Quantity,
                        line.ConsumptionPolicy, line.ProductId, line.RecipeId, line.CurrentLastPurchasePrice);
                    statuses.Add(lc.Status);
                    if (line.IsComplimentary)
                    {
                        comp += line.Quantity;
                        compCost += lc.Cost;
                        if (lc.EstimatedCost is { } ue)
                        {
                            compEstimated = (compEstimated ?? 0m) + ue;
                        }
                    }
                    else
                    {
                        sold += line.Quantity;
                        revenue += line.NetAmount;
                        cost += lc.Cost;
                        if (lc.EstimatedCost is { } e)
                        {
                            estimated = (estimated ?? 0m) + e;
                        }
                    }
                }

                var status = PortionCostCalculator.Aggregate(statuses);
                var costMoney = PortionCostCalculator.Money(cost);
                var revenueMoney = PortionCostCalculator.Money(revenue);
                var estimatedMoney = estimated is { } e2 ? PortionCostCalculator.Money(e2) : (decimal?)null;
                // Gross profit is withheld when the aggregated status is Unknown. estimatedMargin
                // subtracts the estimated cost from revenue minus cost, and it exists only when
                // some non-complimentary line had an estimate.
                var estimatedGross = status == "Unknown" ? (decimal?)null : revenueMoney - costMoney;
                var estimatedMargin = estimatedMoney is { } em ? revenueMoney - costMoney - em : (decimal?)null;
                // The displayed name is the first of the group's names in default string order, so
                // the choice does not depend on line order when one product's lines carry
                // different names.
                rows.Add(new PortionCostProductRow(
                    group.Key,
                    group.OrderBy(l => l.ProductName).First().ProductName,
                    sold,
                    revenueMoney,
                    costMoney,
                    estimatedMoney,
                    statuses.Contains("Estimated"),
                    estimatedGross,
                    estimatedGross is { } gr ? PortionCostCalculator.Margin(gr, revenueMoney) : null,
                    estimatedMargin,
                    status,
                    comp,
                    PortionCostCalculator.Money(compCost),
                    compEstimated is { } ce ? PortionCostCalculator.Money(ce) : null));
            }

            // Highest net revenue first; ties fall back to product name in the current culture.
            rows = rows.OrderByDescending(p => p.NetRevenue).ThenBy(p => p.ProductName, StringComparer.CurrentCulture).ToList();

            var wasteEntries = new List<PortionWasteEntry>();
            foreach (var w in saleWaste) // costed from the wasted share of the sale item
            {
                // Here share is the wasted quantity and item quantity is the whole sale item's
                // quantity; a cost is kept only for Known or Partial status, otherwise it is null.
                var lc = Evaluate(w.SaleItemId, w.SplitFromSaleItemId, w.Quantity, w.ItemQuantity, w.ConsumptionPolicy, w.ProductId, w.RecipeId, w.CurrentLastPurchasePrice);
                wasteEntries.Add(new PortionWasteEntry(
                    "Sale", w.AdjustmentId, w.ProductId, w.ProductName, w.Quantity, w.ReasonCode,
                    lc.Status is "Known" or "Partial" ? PortionCostCalculator.Money(lc.Cost) : null,
                    lc.EstimatedCost is { } weEc ? PortionCostCalculator.Money(weEc) : null,
                    lc.Status, w.CreatedAtUtc));
            }

            foreach (var e in manualWaste) // priced from the adjustment unit cost when present
            {
                // Manual entries have no estimate. Cost is unit cost times quantity, e.g. 2.50 × 4
                // = 10.00 before Money, and status is Known or Unknown depending on whether a unit
                // cost exists.
                var known = e.UnitCost is not null;
                wasteEntries.Add(new PortionWasteEntry(
                    "Manual", e.Id, e.ProductId, e.ProductName, e.Quantity, e.ReasonCode,
                    known ? PortionCostCalculator.Money(e.UnitCost!.Value * e.Quantity) : null, null, known ? "Known" : "Unknown", e.OccurredAtUtc));
            }

            // Newest entries first.
            wasteEntries = wasteEntries.OrderByDescending(e => e.OccurredAtUtc).ToList();
            // One summary per source and reason: null costs add as zero, the estimated sum exists
            // only if some entry has an estimate, and ordering is by source, then cost descending,
            // then reason ordinally.
            var wasteSummary = wasteEntries
                .GroupBy(e => (e.Source, e.ReasonCode))
                .Select(g => new PortionWasteSummary(g.Key.Source, g.Key.ReasonCode, g.Count(), g.Sum(e => e.Cost ?? 0m), g.Any(e => e.EstimatedCost is not null) ? g.Sum(e => e.EstimatedCost ?? 0m) : null, PortionCostCalculator.Aggregate(g.Select(e => e.CostStatus).ToList())))
                .OrderBy(s => s.Source).ThenByDescending(s => s.Cost).ThenBy(s => s.ReasonCode, StringComparer.Ordinal).ToList();


            // Production runs grouped per product, named from the first run; cost is marked known
            // only when every run's cost is known.
            var productionSummary = production.GroupBy(r => r.ProductId)
                .Select(g => new PortionProductionSummary(g.Key, g.First().ProductName, g.Count(),
                    g.Sum(r => r.Quantity), g.Sum(r => r.ProducedQuantity),
                    PortionCostCalculator.Money(g.Sum(r => r.TotalCost)), g.All(r => r.CostKnown)))
                .OrderBy(s => s.ProductName, StringComparer.CurrentCulture).ToList();

            // Totals sum the already rounded product rows. Unlike a product row, gross and margin
            // are computed even when costs are unknown. Waste cost counts only actual costs, with
            // nulls as zero, and excludes estimates.
            var totals = new PortionCostTotals(rows.Sum(p => p.SoldQuantity), rows.Sum(p => p.NetRevenue), rows.Sum(p => p.ConsumptionCost),
                rows.Any(p => p.EstimatedCost is not null) ? rows.Sum(p => p.EstimatedCost ?? 0m) : null,
                rows.Sum(p => p.NetRevenue) - rows.Sum(p => p.ConsumptionCost), PortionCostCalculator.Margin(rows.Sum(p => p.NetRevenue) - rows.Sum(p => p.ConsumptionCost), rows.Sum(p => p.NetRevenue)), rows.Sum(p => p.CompQuantity),
                rows.Sum(p => p.CompCost), wasteEntries.Sum(e => e.Cost ?? 0m), productionSummary.Sum(s => s.TotalCost));
            return Result.Success(new PortionCostReportView(fromUtc, toUtc, rows, totals, wasteSummary, wasteEntries, productionSummary));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sellable unit cost of each recipe from the current cost model: the recipe's lines priced by
    /// the ingredients' last purchase price, for one unit of the yield. null = cost unresolved.
    /// </summary>
    private async Task<Dictionary<Guid, decimal?>> RecipeUnitCostsAsync(IReadOnlyCollection<Guid> recipeIds, CancellationToken ct)
    {
        var result = new Dictionary<Guid, decimal?>();
        // No recipes means no queries and an empty map.
        if (recipeIds.Count == 0)
        {
            return result;
        }

        // Recipes not returned by this query get no entry, which OverrideFor also reads as null.
        var recipeRows = await _recipes.ListRecipesByIdsAsync(recipeIds, ct).ConfigureAwait(false);
        var lineRows = (await _recipes.ListLinesByRecipeIdsAsync(recipeIds, ct).ConfigureAwait(false))
            .GroupBy(l => l.RecipeId).ToDictionary(g => g.Key, g => g.ToList());

        // Ingredient prices come from one batched query; an ingredient absent from the result, or
        // without a last purchase price, contributes a null price.
        var productIds = lineRows.Values.SelectMany(l => l).Select(l => l.IngredientProductId).Distinct().ToList();
        var prices = productIds.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : (await _recipes.ListProductRefsAsync(productIds, ct).ConfigureAwait(false))
                .ToDictionary(p => p.Id, p => p.LastPurchasePrice);

        foreach (var recipe in recipeRows)
        {
            // A recipe with no lines is computed over an empty list rather than skipped.
            lineRows.TryGetValue(recipe.Id, out var review);
            // A quantity of 1 against the recipe's yield gives the ingredient quantities for one
            // sellable unit, each paired with its ingredient's price.
            var contributions = Pellenex.Domain.Catalog.RecipeConsumptionCalculator.Compute(
                    1m, recipe.YieldQuantity, review ?? new List<Pellenex.Domain.Catalog.RecipeLine>())
                .Select(c => (c.Quantity, PurchasePrice: prices.GetValueOrDefault(c.IngredientProductId)));
            var (total, complete) = Pellenex.Application.Services.Inventory.StockWasteRules.Cost(contributions);
            // Only a complete costing is stored; otherwise the recipe maps to null, which
            // OverrideFor passes on as no override.
            result[recipe.Id] = complete ? total : null;
        }
        return result;
    }
}
