/*
 * Builds a read-only consumption report for one sale, with one line per sale item and each line's
 * consumption entries attached. Inside a read-committed unit of work, it first checks that the
 * sale exists. It then loads the sale items and every entry for the sale in two queries, and
 * groups the entries by sale item in memory. For each line it derives cost totals and a distinct
 * event count. The unit of work is always rolled back, so nothing is ever committed.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// IsVoided carries the item's IsDeleted flag. IsLegacy is true when the item has no stored
/// consumption policy. KnownCostTotal is null when the line has no costed entries.
/// </summary>
public sealed record SaleConsumptionLineView(
    Guid SaleItemId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string PrepState,
    bool IsVoided,
    string ConsumptionPolicy,
    bool IsLegacy,
    Guid? RecipeId,
    int? RecipeVersion,
    int EventCount,
    decimal? KnownCostTotal,
    bool HasUnknownCost,
    IReadOnlyList<SaleConsumptionEntryView> Entries);

public sealed record SaleConsumptionView(
    Guid SaleId,
    IReadOnlyList<SaleConsumptionLineView> Lines);

/// <summary>
/// Bir adisyonun satır tüketim olaylarını okur ve satırlara göre gruplar.
/// Salt okunur. EventCount aynı sorgunun sonucundan hesaplanır — ayrı
/// round-trip yok.
/// </summary>
public sealed class GetSaleConsumptionService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemConsumptionRepository _consumptions;

    public GetSaleConsumptionService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemConsumptionRepository consumptions)
    {
        _uow = uow;
        _sales = sales;
        _consumptions = consumptions;
    }

    public async Task<Result<SaleConsumptionView>> ExecuteAsync(
        Guid saleId, CancellationToken ct = default)
    {
        // The transaction only gives the three reads a consistent isolation level. The finally
        // block ends it on both the success path and the not-found path.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false) is null)
            {
                return Result.Failure<SaleConsumptionView>(
                    new Error("not_found", "Adisyon bulunamadı."));
            }

            var items = await _consumptions
                .ListSaleItemsAsync(saleId, ct)
                .ConfigureAwait(false);
            var entryRows = await _consumptions
                .ListEntriesBySaleAsync(saleId, ct)
                .ConfigureAwait(false);
            // Entries are grouped once so that each item can look up its own rows. An item with no
            // entries gets an empty list and still appears as a line.
            var entries = entryRows
                .GroupBy(e => e.SaleItemId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var lines = items.Select(i =>
            {
                var rows = entries.TryGetValue(i.SaleItemId, out var l)
                    ? l
                    : new List<SaleConsumptionEntryRow>();
                // TotalCost is the unit cost times the quantity, rounded to two decimals with
                // midpoints away from zero. For example, 0.125 × 3 = 0.375 becomes 0.38. When the
                // unit cost is unknown, TotalCost stays null.
                var entryViews = rows.Select(e => new SaleConsumptionEntryView(
                        e.Id,
                        e.EventId,
                        e.IngredientProductId,
                        e.IngredientName,
                        e.Quantity,
                        e.UnitCost,
                        e.CostSource,
                        e.UnitCost is null
                            ? null
                            : decimal.Round(
                                e.UnitCost.Value * e.Quantity,
                                2,
                                MidpointRounding.AwayFromZero),
                        e.StockMovementId,
                        e.RecipeId,
                        e.Status,
                        e.OccurredAtUtc))
                    .ToList();

                // Only entries that name an ingredient and have a non-zero quantity count toward
                // the cost figures.
                var costed = entryViews
                    .Where(v => v.IngredientProductId is not null
                                 && v.Quantity != 0m)
                    .ToList();

                // EventCount aynı liste üzerinden (extra query yok).
                var eventCount = rows
                    .Where(e => SaleItemConsumptionStatuses.IsEvent(e.Status))
                    .Select(e => e.EventId)
                    .Distinct()
                    .Count();

                // The sum counts null totals as zero, so a line can report a partial
                // KnownCostTotal. In that case HasUnknownCost is true because at least one costed
                // entry lacks a unit cost.
                return new SaleConsumptionLineView(
                    i.SaleItemId,
                    i.ProductId,
                    i.ProductName,
                    i.Quantity,
                    i.PrepState,
                    i.IsDeleted,
                    ConsumptionPolicies.Effective(i.ConsumptionPolicy),
                    i.ConsumptionPolicy is null,
                    i.RecipeId,
                    i.RecipeVersion,
                    eventCount,
                    costed.Count == 0 ? null : costed.Sum(v => v.TotalCost ?? 0m),
                    costed.Any(v => v.UnitCost is null),
                    entryViews);
            }).ToList();

            // Lines keep the order returned by ListSaleItemsAsync.
            return Result.Success(new SaleConsumptionView(saleId, lines));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
