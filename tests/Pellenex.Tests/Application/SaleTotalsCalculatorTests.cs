/*
 * Checks the decimal arithmetic of SaleTotalsCalculator and ComboAllocator with small worked
 * cases: line tax, cart discount spread, line splitting and combo allocation. Exact decimal
 * expectations make any change in rounding show.
 */
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Sales;
using Xunit;

namespace Pellenex.Tests.Application;

public class SaleTotalsCalculatorTests
{
    /// <summary>
    /// Every line has quantity 1 and fresh ids, so only the unit price and discount vary.
    /// </summary>
    private static CartLineDto Cart(decimal unitPrice, decimal discount = 0m)
        => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Ürün", unitPrice, 1m, discount);

    /// <summary>
    /// Inclusive: 118 − 18 = 100, and the tax is 100 − 100/1.18 = 15.25. Exclusive: 100 × 0.18 = 18
    /// is added, giving 118.
    /// </summary>
    [Theory]
    [InlineData(118.0, true, 18.0, 100.0, 15.25)] // inclusive: tax taken out of the discounted total
    [InlineData(100.0, false, 0.0, 118.0, 18.0)]  // exclusive: tax added on top of the price
    public void A_line_carries_its_tax_in_its_total(double unitPrice, bool inclusive, double discount, double total, double tax)
    {
        var line = SaleTotalsCalculator.BuildLine(Cart((decimal)unitPrice, (decimal)discount), 1, 0.18m, inclusive);
        Assert.Equal(((decimal)total, (decimal)tax), (line.LineTotal, line.TaxAmount));
    }

    /// <summary>
    /// Second case: 4 over two lines of gross 10 is 2 each. The line already at 9 can take only 1,
    /// so its excess goes to the other line, giving 3 and 10.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0.0, 0.0, 0.0 }, 10.0, new[] { 3.33, 3.33, 3.34 })] // the last line takes the rounding rest
    [InlineData(new[] { 0.0, 9.0 }, 4.0, new[] { 3.0, 10.0 })]             // a full line passes its excess back to one with room
    public void Cart_discount_spreads_by_gross_and_adds_up_exactly(double[] lineDiscounts, double cartDiscount, double[] expected)
    {
        var lines = lineDiscounts.Select(d => Cart(10m, (decimal)d)).ToList();
        var spread = SaleTotalsCalculator.DistributeCartDiscount(lines, (decimal)cartDiscount);
        Assert.Equal(expected.Select(e => (decimal)e), spread.Select(l => l.LineDiscount));
    }

    [Fact]
    public void Splitting_a_line_shares_discount_total_and_tax_without_losing_a_cent()
    {
        var item = new SaleItem { Quantity = 3m, UnitPrice = 33.3333m, LineDiscount = 10m, LineTotal = 90m, TaxAmount = 13.73m, TaxRate = 0.18m, TaxInclusive = true };

        // 10/3 = 3.33 of discount, 30 of total and 13.73/3 ≈ 4.58 of tax move to the split line.
        // The remainder keeps 6.67, 60 and 9.15, so each pair sums to the original.
        var split = SaleTotalsCalculator.SplitLine(item, 1m);

        Assert.Equal((1m, 3.33m, 30.00m, 4.58m), (split.Quantity, split.LineDiscount, split.LineTotal, split.TaxAmount));
        Assert.Equal((2m, 6.67m, 60.00m, 9.15m), (item.Quantity, item.LineDiscount, item.LineTotal, item.TaxAmount));
    }

    /// <summary>
    /// 10 over 5, 5, 5 gives 3.33, 3.33 and 3.34, then the 1.5 extra lifts the middle leg to 4.83.
    /// With no list prices, 9.99 splits as 5.00 and 4.99.
    /// </summary>
    [Theory]
    [InlineData(new[] { 5.0, 5.0, 5.0 }, new[] { 0.0, 1.5, 0.0 }, 10.0, new[] { 3.33, 4.83, 3.34 })] // by list price, rest on the last leg, extras on top
    [InlineData(new[] { 0.0, 0.0 }, new[] { 0.0, 0.0 }, 9.99, new[] { 5.0, 4.99 })]                 // no list prices: even split
    public void Combo_price_is_split_over_its_components(double[] listPrices, double[] extras, double comboPrice, double[] expected)
    {
        var parts = ComboAllocator.Allocate((decimal)comboPrice,
            listPrices.Select((p, i) => new ComboComponentInput((decimal)p, (decimal)extras[i])).ToList());
        Assert.Equal(expected.Select(e => (decimal)e), parts);
    }
}
