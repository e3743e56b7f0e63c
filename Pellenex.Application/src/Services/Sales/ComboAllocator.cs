namespace Pellenex.Application.Services.Sales;

/// <summary>
/// One component of a combo for allocation — its components' list price and its
/// display-only extra.
/// </summary>
/// <param name="ListPrice">Σ(uom.Price × qty) for the component.</param>
/// <param name="ExtraPrice">Pellenex's per-unit Supplement × qty (the component's own extra).</param>
public sealed record ComboComponentInput(decimal ListPrice, decimal ExtraPrice);

public static class ComboAllocator
{
    /// <summary>
    /// Splits combo_price + Σ extras across N components by list-price weight, by the
    /// last-leftover method: compute N−1 rounded shares, then force the LAST
    /// leg to close the remainder, then add each component's own extras and
    /// round each. The result has exactly
    /// <paramref name="components"/>.Count elements, sums to
    /// combo_price + Σ extras, and both sign cases (▼) land a leftover on the last
    /// leg with no separate remainder field.
    /// </summary>
    public static IReadOnlyList<decimal> Allocate(decimal comboPrice, IReadOnlyList<ComboComponentInput> components)
    {
        // An empty combo returns an empty result here, because shares[^1] below would throw on a
        // zero-length array.
        if (components.Count == 0)
        {
            return Array.Empty<decimal>();
        }

        // If every list price is zero, the weights are undefined, so the loop falls back to an
        // even split by count.
        var listSum = components.Sum(c => c.ListPrice);
        var shares = new decimal[components.Count];
        var runningSecondStage = 0m;
        // With one component this loop is skipped and that single leg takes the whole combo price.
        // Example: combo 4 with list prices 2 and 6 gives a first share of 4×2/8 = 1, and the last
        // leg gets 4−1 = 3.
        for (var i = 0; i < components.Count - 1; i++)
        {
            var share = listSum > 0m
                ? SaleMoney.Round(comboPrice * components[i].ListPrice / listSum)
                : SaleMoney.Round(comboPrice / components.Count);
            shares[i] = share;
            runningSecondStage += share;
        }

        // The last leg takes the remainder, so the sum holds even when the
        // first N−1 overshoot (the ▼ negative-leftover case).
        var last = comboPrice - runningSecondStage;
        shares[^1] = SaleMoney.Round(last);

        // Each component's own extras are added in post and rounded — the remainder
        // is NOT redistributed among them.
        for (var i = 0; i < shares.Length; i++)
        {
            // Extras are added after the split, so they never change the weighting between
            // components.
            shares[i] = SaleMoney.Round(shares[i] + components[i].ExtraPrice);
        }

        return shares;
    }
}
