/*
 * Builds a snapshot of the timed price rules active at a given moment and applies it to product
 * list items. LoadAsync cuts the moment down to its minute and returns the stored snapshot when
 * that minute matches the last one built. Otherwise it reads every rule, keeps the ones
 * TimedPriceRuleMatcher reports active, and has BuildAsync group them into per-product entries.
 * BuildAsync fetches list prices and category members in batched repository calls. ApplyAsync
 * loads the snapshot and rewrites price, regular price and label on each item the snapshot
 * resolves.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Belirli bir an için etkin zamanlı fiyat kurallarından <see cref="TimedPriceSnapshot"/> üretir.
/// Snapshot dakika hassasiyetinde önbelleklenir; liste fiyatı kuralları toplu okunarak
/// ürün-başına sorgu N+1'i önlenir.
/// </summary>
public sealed class TimedPriceEngine
{
    private readonly ITimedPriceRuleRepository _rules;
    /// <summary>
    /// Cache key and value are assigned together only after a build finishes, so a load that throws
    /// leaves the previous pair in place.
    /// </summary>
    private DateTime? _cachedMinute;
    private TimedPriceSnapshot? _cached;

    public TimedPriceEngine(ITimedPriceRuleRepository rules) => _rules = rules;

    public async Task<TimedPriceSnapshot> LoadAsync(DateTime atUtc, CancellationToken ct = default)
    {
        // Seconds and sub-seconds are dropped. For example, 10:15:42 and 10:15:05 both become
        // 10:15:00 and share one snapshot. The Kind is forced to Utc whatever the input's Kind
        // was.
        var minute = new DateTime(atUtc.Year, atUtc.Month, atUtc.Day, atUtc.Hour, atUtc.Minute, 0, DateTimeKind.Utc);
        // On a hit, rule activity stays as it was judged for the first moment built in that
        // minute, even when a rule's window opens or closes later in the same minute.
        if (_cached is not null && _cachedMinute == minute) return _cached;

        var all = await _rules.ListAsync(ct).ConfigureAwait(false);
        // Pasif bayrağı ve zaman penceresi uygulama tarafında değerlendirilir.
        var active = all.Where(r => TimedPriceRuleMatcher.IsActiveAt(r, atUtc)).ToList();
        // With no active rules the shared Empty snapshot is used and no list-price or category
        // queries run.
        var snapshot = active.Count == 0 ? TimedPriceSnapshot.Empty : await BuildAsync(active, atUtc, ct).ConfigureAwait(false);

        _cached = snapshot;
        _cachedMinute = minute;
        return snapshot;
    }

    private async Task<TimedPriceSnapshot> BuildAsync(List<TimedPriceRule> active, DateTime atUtc, CancellationToken ct)
    {
        // Liste fiyatları tek sorguda; ürün başına sorgu N+1'i önlenir.
        var listIds = active.Where(r => r.PriceListId is not null).Select(r => r.PriceListId!.Value).Distinct().ToList();
        // Keyed by the (PriceListId, ProductId) pair. A duplicate pair returned by the repository
        // would make ToDictionary throw.
        var listPrices = (await _rules.ListListPricesAsync(listIds, atUtc, ct).ConfigureAwait(false))
            .ToDictionary(x => (x.PriceListId, x.ProductId), x => x.Amount);

        var byProduct = new Dictionary<Guid, List<TimedPriceSnapshot.Entry>>();
        // Only product-scope rules that carry a ProductId get here. A product collects one entry
        // per matching rule, so it may hold several.
        foreach (var rule in active.Where(r => r.RuleScope == TimedPriceRuleMatcher.ProductScope && r.ProductId is not null))
        {
            var productId = rule.ProductId!.Value;
            if (!byProduct.TryGetValue(productId, out var list)) byProduct[productId] = list = [];
            list.Add(new TimedPriceSnapshot.Entry(rule, ResolveListPrice(rule, productId, listPrices)));
        }

        var byCategoryProduct = new Dictionary<Guid, List<TimedPriceSnapshot.Entry>>();
        var categoryRules = active.Where(r => r.RuleScope == TimedPriceRuleMatcher.CategoryScope && r.CategoryId is not null).ToList();
        if (categoryRules.Count > 0)
        {
            var categoryIds = categoryRules.Select(r => r.CategoryId!.Value).Distinct().ToList();
            // Each (category, product) pair adds one entry for every active rule on that category.
            // For example, 2 rules on a category with 3 products give 6 entries, and a product in
            // two ruled categories gets entries from both.
            foreach (var (categoryId, productId) in await _rules.ListProductsByCategoriesAsync(categoryIds, ct).ConfigureAwait(false))
            {
                foreach (var rule in categoryRules.Where(r => r.CategoryId == categoryId))
                {
                    if (!byCategoryProduct.TryGetValue(productId, out var list)) byCategoryProduct[productId] = list = [];
                    list.Add(new TimedPriceSnapshot.Entry(rule, ResolveListPrice(rule, productId, listPrices)));
                }
            }
        }

        return new TimedPriceSnapshot(byProduct, byCategoryProduct);
    }

    /// <summary>Liste ürünlerine etkin zamanlı fiyatı uygular.</summary>
    public async Task<IReadOnlyList<ProductListItem>> ApplyAsync(
        IReadOnlyList<ProductListItem> items,
        DateTime atUtc,
        CancellationToken ct = default)
    {
        var snapshot = await LoadAsync(atUtc, ct).ConfigureAwait(false);
        if (!snapshot.HasRules) return items;

        var result = new List<ProductListItem>(items.Count);
        foreach (var item in items)
        {
            // The item's current price is passed in, and null means no rule applies, so the item
            // is kept unchanged.
            var timed = snapshot.Resolve(item.Id, item.Price);
            if (timed is null) { result.Add(item); continue; }
            // The with expression yields a new record, so the caller's list and items are not
            // modified.
            result.Add(item with
            {
                Price = timed.Price,
                RegularPrice = timed.RegularPrice,
                TimedPriceLabel = timed.RuleName,
            });
        }
        return result;
    }

    private static decimal? ResolveListPrice(
        TimedPriceRule rule,
        Guid productId,
        Dictionary<(Guid, Guid), decimal> listPrices)
    {
        // Returns null when the rule has no price list or that list has no price for this product.
        if (rule.PriceListId is { } listId && listPrices.TryGetValue((listId, productId), out var price))
            return price;
        return null;
    }
}
