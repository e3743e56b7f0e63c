using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Services.Catalog;

public sealed record TimedPriceResult(
    decimal Price,          // geçerli satış fiyatı (indirim uygulanmış son hali)
    decimal RegularPrice,   // indirimden önceki normal fiyat
    Guid RuleId,            // hangi kural kazandı
    string RuleName);

/// <summary>
/// Süreli fiyat kurallarının ürün bazında gruplanmış anlık görüntüsü. Doğrudan ürüne bağlı
/// kurallar önceliklidir; yoksa kategori üzerinden eşleşen kurallar kullanılır. Adaylar
/// arasından en düşük fiyat kazanır.
/// </summary>
public sealed class TimedPriceSnapshot
{
    public static readonly TimedPriceSnapshot Empty = new(
        new Dictionary<Guid, List<Entry>>(), new Dictionary<Guid, List<Entry>>());

    readonly Dictionary<Guid, List<Entry>> _byProduct;
    readonly Dictionary<Guid, List<Entry>> _byCategoryProduct;

    internal TimedPriceSnapshot(
        Dictionary<Guid, List<Entry>> byProduct, Dictionary<Guid, List<Entry>> byCategoryProduct)
    {
        _byProduct = byProduct;
        _byCategoryProduct = byCategoryProduct;
    }

    /// <summary>
    /// False for Empty, so callers can skip resolving altogether.
    /// </summary>
    public bool HasRules => _byProduct.Count > 0 || _byCategoryProduct.Count > 0;

    public TimedPriceResult? Resolve(Guid productId, decimal regularPrice)
    {
        // Product-bound rules win outright. If a product has any, its category rules are never
        // looked at, even cheaper ones. With neither, null means the regular price applies.
        if (!_byProduct.TryGetValue(productId, out var candidates)
            && !_byCategoryProduct.TryGetValue(productId, out candidates))
            return null;

        TimedPriceResult? best = null;
        foreach (var candidate in candidates)
        {
            decimal price;
            if (candidate.Rule.PriceListId is not null)
            {
                // A price-list rule without a price for this product is skipped.
                if (candidate.ListPrice is not { } listed) continue;
                price = listed;
            }
            else
            {
                if (candidate.Rule.DiscountPercent is not { } percent) continue;
                // Example: a regular price of 45.50 with 15% gives 38.675, which rounds to 38.68.
                price = TimedPriceRuleMatcher.ApplyPercent(regularPrice, percent);
            }

            // Normal fiyatla aynı sonuç indirim sayılmaz.
            if (price == regularPrice) continue;

            // The comparison is strict, so on a tie the earlier candidate in list order keeps its
            // place.
            if (best is null || price < best.Price)
                best = new TimedPriceResult(price, regularPrice, candidate.Rule.Id, candidate.Rule.Name);
        }

        return best;
    }

    internal sealed record Entry(TimedPriceRule Rule, decimal? ListPrice);
}
