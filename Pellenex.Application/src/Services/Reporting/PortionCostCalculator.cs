using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Portion-fraction cost arithmetic for the portion-cost report, kept apart from the
/// service that loads data: given a line's persisted consumption rows, the line's
/// share of its basis and the product's pinned consumption policy, produce the line cost.
/// </summary>
public static class PortionCostCalculator
{
    /// <summary>
    /// One evaluated line: its cost, an estimated cost (set only for a stock-tracked
    /// product with an estimate and no event rows) and its cost status.
    /// </summary>
    public sealed record LineCost(decimal Cost, decimal? EstimatedCost, string Status);

    /// <summary>
    /// Evaluates one line:
    ///   1. when any row is an event row, the cost comes from the <c>Consumed</c> rows:
    ///      if every one of them carries a positive line quantity, the costed rows sum
    ///      <c>quantity × unit cost / line quantity</c>, times the share; otherwise the
    ///      costed rows sum <c>quantity × unit cost</c>, times share / basis (zero when
    ///      the basis is not positive). The status is Known without missing costs,
    ///      Partial when some costs are known, otherwise Unknown;
    ///   2. otherwise a product whose effective policy is None is a known zero;
    ///   3. otherwise a stock-tracked product with an estimate gets the estimate scaled
    ///      by the share; anything else is unknown.
    /// </summary>
    public static LineCost Evaluate(
        IReadOnlyList<SaleItemConsumption> rows,
        decimal share,
        decimal basis,
        string? pinnedPolicy,
        Guid productId,
        decimal? estimatePerUnit)
    {
        if (rows.Any(r => SaleItemConsumptionStatuses.IsEvent(r.Status)))
        {
            // A Consumed row with zero quantity and no unit cost counts as neither missing nor
            // known.
            var hasMissingCost = rows.Any(r =>
                r.Status == "MissingRecipe" ||
                (r.Status == "Consumed" &&
                 r.UnitCost is null &&
                 r.Quantity > 0));
            var hasKnownCost = rows.Any(r =>
                r.Status == "Consumed" &&
                r.UnitCost is not null &&
                r.Quantity > 0);
            var consumedRows = rows.Where(r => r.Status == "Consumed").ToList();

            // The per-unit path needs every Consumed row to have a positive line quantity. One row
            // without it, or no Consumed rows at all, sends the whole line to the basis path.
            // Example: 2 × 3.00 over line quantity 4 with share 2 gives 3.00, and so does 2 × 3.00
            // × share 2 / basis 4.
            var cost = consumedRows.Count > 0 && consumedRows.All(r => r.LineQuantity is > 0)
                ? consumedRows.Where(r => r.UnitCost is not null)
                    .Sum(r => r.Quantity * r.UnitCost!.Value / r.LineQuantity!.Value) * share
                : (basis > 0
                    ? rows.Where(r => r.UnitCost is not null)
                        .Sum(r => r.Quantity * r.UnitCost!.Value) * share / basis
                    : 0m);
            var status = !hasMissingCost
                ? "Known"
                : hasKnownCost ? "Partial" : "Unknown";
            // Negative sums are clamped to zero. Event rows take precedence over the policy and
            // estimate below, so no estimate is reported here.
            return new LineCost(Math.Max(0, cost), null, status);
        }

        if (ConsumptionPolicies.Effective(pinnedPolicy) == "None")
            return new LineCost(0m, null, "Known");

        if (!StockPolicy.IsStockTracked(productId) || estimatePerUnit is null)
            return new LineCost(0m, null, "Unknown");

        // Cost stays zero and the estimate is carried separately, e.g. 1.20 per unit × share 3 =
        // 3.60.
        return new LineCost(0m, estimatePerUnit.Value * share, "Estimated");
    }

    /// <summary>
    /// Aggregates a product's lines to one status: zero lines or all-Known is Known;
    /// any Known or Partial line makes it Partial; otherwise Unknown.
    /// </summary>
    public static string Aggregate(IReadOnlyCollection<string> lineStatuses)
    {
        if (lineStatuses.Count == 0 || lineStatuses.All(s => s == "Known"))
            return "Known";
        // Lines that are only Estimated or Unknown aggregate to Unknown.
        return lineStatuses.Any(s => s == "Known" || s == "Partial")
            ? "Partial"
            : "Unknown";
    }

    /// <summary>Rounds money to 2 dp, midpoint away from zero.</summary>
    public static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Profit margin in percent, or null when revenue is zero.</summary>
    public static decimal? Margin(decimal profit, decimal revenue) =>
        revenue == 0 ? null : decimal.Round(profit / revenue * 100m, 2, MidpointRounding.AwayFromZero);
}
