/*
 * Timed price rules are tested at two levels. TimedPriceRuleMatcher decides whether a local
 * instant falls in a rule's day mask and minute window, including windows that cross midnight.
 * TimedPriceEngine applies the active rules to a product list, reading them from an in-memory
 * repository. The engine test expects a product's own rule to win over its category's rule and a
 * price-list rule to set a fixed price. Inactive rules and instants outside the window leave the
 * price unchanged.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;
using Xunit;

namespace Pellenex.Tests.Application;

public class TimedPriceTests
{
    /// <summary>
    /// Monday is bit 0 and Friday bit 4 of the day mask.
    /// </summary>
    private const int Monday = 1, Friday = 1 << 4;

    /// <summary>
    /// Minutes count from local midnight, so 1020 is 17:00 and 1140 is 19:00. When the end is below
    /// the start, as with 1320 to 240 (22:00 to 04:00), the window crosses midnight. Its
    /// early-morning part is then checked against the previous weekday's bit, so Saturday 02:30
    /// matches Friday's mask while Friday 02:30 would need Thursday's bit.
    /// </summary>
    [Theory]
    [InlineData(Monday, 1020, 1140, "2024-03-11T17:00", true)]   // Monday 17:00-19:00, start minute included
    [InlineData(Monday, 1020, 1140, "2024-03-11T19:00", false)]  // end minute excluded
    [InlineData(Monday, 1020, 1140, "2024-03-12T17:30", false)]  // Tuesday not in the mask
    [InlineData(Friday, 1320, 240, "2024-03-08T23:00", true)]    // Friday 22:00-04:00, evening part
    [InlineData(Friday, 1320, 240, "2024-03-09T02:30", true)]    // Saturday morning belongs to Friday's window
    [InlineData(Friday, 1320, 240, "2024-03-08T02:30", false)]   // Friday morning would be Thursday's
    public void Rule_window_matches_by_day_mask_and_minutes(int mask, int start, int end, string local, bool active)
        => Assert.Equal(active, TimedPriceRuleMatcher.IsActiveAtLocal(mask, start, end, DateTime.Parse(local)));

    [Fact]
    public async Task Active_rules_price_the_list_by_istanbul_time_and_product_rules_beat_category_rules()
    {
        Guid p = Guid.NewGuid(), q = Guid.NewGuid(), r = Guid.NewGuid(), category = Guid.NewGuid(), list = Guid.NewGuid();
        // Every rule shares the Monday 17:00 to 19:00 window. The optional arguments choose the
        // target (a product or a category) and the effect (a percent off or a price from a list).
        TimedPriceRule Rule(string name, Guid? product = null, Guid? cat = null, decimal? percent = null, Guid? priceList = null, bool on = true) => new()
        {
            Id = Guid.NewGuid(), Name = name, DaysMask = Monday, StartMinute = 1020, EndMinute = 1140, IsActive = on,
            ProductId = product, CategoryId = cat, DiscountPercent = percent, PriceListId = priceList,
        };
        // p and q belong to the category, and the list gives r the amount 12. q has its own 90%
        // rule, but it is inactive, so only the category's 50% should reach q.
        var repo = new Rules(
            [Rule("Ürün", product: p, percent: 15m), Rule("Kategori", cat: category, percent: 50m),
             Rule("Liste", product: r, priceList: list), Rule("Pasif", product: q, percent: 90m, on: false)],
            [(category, p), (category, q)],
            [(list, r, 12m)]);
        // Every item starts from the same regular price of 45.50.
        ProductListItem Item(Guid id) => new(id, "x", "c", 45.50m, "ADET", 1);

        // 14:30 UTC is 17:30 in Istanbul, inside the Monday window.
        var priced = await new TimedPriceEngine(repo).ApplyAsync([Item(p), Item(q), Item(r)], new DateTime(2024, 3, 11, 14, 30, 0, DateTimeKind.Utc));

        // p takes its own 15% instead of the category's 50%: 45.50 × 0.85 = 38.675, expected as
        // 38.68. q takes 50% for 22.75. r takes the list amount 12 rather than a percentage.
        Assert.Equal([38.68m, 22.75m, 12m], priced.Select(i => i.Price));
        // A priced item carries the winning rule's name as its label and keeps the price it had
        // before the rule.
        Assert.Equal(("Ürün", 45.50m), (priced[0].TimedPriceLabel, priced[0].RegularPrice!.Value));

        // 16:00 UTC is 19:00 in Istanbul, the end minute, which the window excludes, so the
        // regular price stays.
        var later = await new TimedPriceEngine(repo).ApplyAsync([Item(p)], new DateTime(2024, 3, 11, 16, 0, 0, DateTimeKind.Utc));
        Assert.Equal(45.50m, later.Single().Price);
    }

    /// <summary>
    /// Returns the given rules, memberships and list prices whatever ids or instant are passed, so
    /// the engine itself has to pick what applies. The editing members are not needed by these
    /// tests and throw.
    /// </summary>
    private sealed class Rules(
        IReadOnlyList<TimedPriceRule> rules,
        IReadOnlyList<(Guid CategoryId, Guid ProductId)> members,
        IReadOnlyList<(Guid PriceListId, Guid ProductId, decimal Amount)> listPrices) : ITimedPriceRuleRepository
    {
        public Task<IReadOnlyList<TimedPriceRule>> ListAsync(CancellationToken ct = default) => Task.FromResult(rules);
        public Task<IReadOnlyList<(Guid CategoryId, Guid ProductId)>> ListProductsByCategoriesAsync(IReadOnlyCollection<Guid> categoryIds, CancellationToken ct = default)
            => Task.FromResult(members);
        public Task<IReadOnlyList<(Guid PriceListId, Guid ProductId, decimal Amount)>> ListListPricesAsync(IReadOnlyCollection<Guid> priceListIds, DateTime atUtc, CancellationToken ct = default)
            => Task.FromResult(listPrices);
        public Task<TimedPriceRule?> GetByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task InsertAsync(TimedPriceRule entity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateAsync(TimedPriceRule entity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SoftDeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
