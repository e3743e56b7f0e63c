/*
 * Unit tests for bill splitting: BillShareAllocator.Allocate splits a line's quantity, tax and
 * gross into fractional shares of the part not yet paid, and BillGroupSystemLines.Apportion
 * spreads a whole number over a list of weights.
 */
using Pellenex.Application.Services.Sales.BillGroups;
using Xunit;

namespace Pellenex.Tests.Application;

public class BillGroupAllocationTests
{
    /// <summary>
    /// One unit at gross 100 with tax 15.25; the first three tests split this line.
    /// </summary>
    private static readonly LineShareAmounts Line = new(Quantity: 1m, Discount: 0m, Tax: 15.25m, Gross: 100m);

    [Fact]
    public void Equal_thirds_add_up_to_the_line_and_the_cent_lands_where_cumulative_rounding_puts_it()
    {
        var third = ShareFraction.Of(1, 3);
        var parts = BillShareAllocator.Allocate(Line, ShareFraction.Zero, LineShareAmounts.Zero, [third, third, third]);

        // Cumulative rounding: 1/3 of 100 is 33.333, rounded to 33.33; 2/3 is 66.667, rounded to
        // 66.67, less 33.33 gives 33.34; the whole 100 less 66.67 gives 33.33. Tax and quantity
        // follow the same steps.
        Assert.Equal([33.33m, 33.34m, 33.33m], parts.Select(p => p.Gross));
        Assert.Equal([5.08m, 5.09m, 5.08m], parts.Select(p => p.Tax));
        Assert.Equal([0.333m, 0.334m, 0.333m], parts.Select(p => p.Quantity));
    }

    [Fact]
    public void Only_the_unpaid_rest_is_spread_and_paid_plus_pieces_equal_the_line()
    {
        // Paid equals the first third produced by the previous test.
        var paid = new LineShareAmounts(0.333m, 0m, 5.08m, 33.33m);
        var third = ShareFraction.Of(1, 3);
        var parts = BillShareAllocator.Allocate(Line, third, paid, [third, third]);

        // Rounding continues from the paid 1/3: 66.67 less 33.33 gives 33.34, then 100 less 66.67
        // gives 33.33.
        Assert.Equal([33.34m, 33.33m], parts.Select(p => p.Gross));
        Assert.Equal(Line, parts.Aggregate(paid, (a, p) => a + p));
    }

    /// <summary>
    /// Half is paid, and two thirds make 2/3, which exceeds the remaining 1/2, so Allocate throws.
    /// </summary>
    [Fact]
    public void Shares_beyond_the_unpaid_rest_are_refused()
        => Assert.Throws<ArgumentException>(() => BillShareAllocator.Allocate(
            Line, ShareFraction.Of(1, 2), new LineShareAmounts(0.5m, 0m, 7.63m, 50m), [ShareFraction.Of(1, 3), ShareFraction.Of(1, 3)]));

    // Service charge and cover are spread over the open groups in thousandths by largest remainder.
    [Theory]
    [InlineData(new[] { 1.0, 1.0, 1.0 }, new[] { 334, 333, 333 })]
    [InlineData(new[] { 1.0, 2.0 }, new[] { 333, 667 })]
    [InlineData(new[] { 0.0, 30.0, 10.0 }, new[] { 0, 750, 250 })]
    [InlineData(new[] { -5.0, 0.0 }, new[] { 0, 0 })]
    public void System_line_parts_follow_group_amounts_and_sum_to_a_thousand(double[] weights, int[] expected)
    {
        // For weights 1 and 2, the exact parts are 333.33 and 666.67; the floors sum to 999, and
        // the leftover 1 goes to the larger remainder, .67, which gives 667. Equal remainders give
        // the extra unit to the first entry, and weights of zero or less receive nothing.
        var parts = BillGroupSystemLines.Apportion(weights.Select(w => (decimal)w).ToList(), 1000);
        Assert.Equal(expected, parts);
    }
}
