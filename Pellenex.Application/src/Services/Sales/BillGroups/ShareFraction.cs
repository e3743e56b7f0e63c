/*
 * Splits the unpaid remainder of a sale line across bill-group shares. ShareFraction keeps exact
 * fractions over BigInteger, so sums of shares never lose precision or overflow. LineShareAmounts
 * holds a line's quantity, discount, tax and gross as decimals and adds or subtracts them field by
 * field. BillShareAllocator checks the shares against the unpaid fraction. It then turns running
 * share totals into rounded amounts and returns the differences between consecutive totals.
 */
using System.Numerics;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>Bir kalemin hesap grubundaki payı: tam kesir, her zaman sadeleştirilmiş ve paydası pozitif.</summary>
public readonly record struct ShareFraction : IComparable<ShareFraction>
{
    public BigInteger Numerator { get; }
    public BigInteger Denominator { get; }

    public ShareFraction(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero) throw new ArgumentException("Payda sıfır olamaz.", nameof(denominator));
        // Multiplying the gcd by the denominator's sign always leaves a positive denominator: (2,
        // -4) divides by -2 and gives -1/2. A zero numerator reduces to 0/1, because gcd(0, d) is
        // |d|.
        var gcd = BigInteger.GreatestCommonDivisor(numerator, denominator) * denominator.Sign;
        Numerator = numerator / gcd;
        Denominator = denominator / gcd;
    }

    public static ShareFraction Zero => new(0, 1);
    public static ShareFraction One => new(1, 1);
    public static ShareFraction Of(int numerator, int denominator) => new(numerator, denominator);

    public int Sign => Numerator.Sign;

    /// <summary>
    /// Every operator builds its result through the constructor, so results are always reduced;
    /// dividing by a zero fraction gives a zero denominator and throws there.
    /// </summary>
    public static ShareFraction operator +(ShareFraction a, ShareFraction b) => new(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static ShareFraction operator -(ShareFraction a, ShareFraction b) => new(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static ShareFraction operator *(ShareFraction a, ShareFraction b) => new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
    public static ShareFraction operator /(ShareFraction a, ShareFraction b) => new(a.Numerator * b.Denominator, a.Denominator * b.Numerator);

    /// <summary>
    /// Cross-multiplying gives the correct order only because both denominators are positive.
    /// </summary>
    public int CompareTo(ShareFraction other) => (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);
    public static bool operator <(ShareFraction a, ShareFraction b) => a.CompareTo(b) < 0;
    public static bool operator >(ShareFraction a, ShareFraction b) => a.CompareTo(b) > 0;
    public static bool operator <=(ShareFraction a, ShareFraction b) => a.CompareTo(b) <= 0;
    public static bool operator >=(ShareFraction a, ShareFraction b) => a.CompareTo(b) >= 0;

    /// <summary>Saklanan int pay/payda; sığmıyorsa false.</summary>
    public bool TryToInt32(out int numerator, out int denominator)
    {
        // The denominator is always at least 1, so only its upper bound needs checking.
        var fits = Numerator >= int.MinValue && Numerator <= int.MaxValue && Denominator <= int.MaxValue;
        numerator = fits ? (int)Numerator : 0;
        // When the values do not fit, the outputs are 0/1, which is still a valid zero fraction.
        denominator = fits ? (int)Denominator : 1;
        return fits;
    }

    /// <summary>Tutarın bu kesir kadarı (bölme decimal duyarlılığında).</summary>
    public decimal Times(decimal amount) => amount * (decimal)Numerator / (decimal)Denominator;

    public override string ToString() => $"{Numerator}/{Denominator}";
}

/// <summary>Bir kalemin (ya da payının) tutarları; Net = Gross − Tax.</summary>
public readonly record struct LineShareAmounts(decimal Quantity, decimal Discount, decimal Tax, decimal Gross)
{
    public static LineShareAmounts Zero => default;
    public decimal Net => Gross - Tax;

    public static LineShareAmounts FromLine(SaleItem item) => new(item.Quantity, item.LineDiscount, item.TaxAmount, item.LineTotal);

    public static LineShareAmounts operator +(LineShareAmounts a, LineShareAmounts b) =>
        new(a.Quantity + b.Quantity, a.Discount + b.Discount, a.Tax + b.Tax, a.Gross + b.Gross);
    public static LineShareAmounts operator -(LineShareAmounts a, LineShareAmounts b) =>
        new(a.Quantity - b.Quantity, a.Discount - b.Discount, a.Tax - b.Tax, a.Gross - b.Gross);
}

/// <summary>
/// Kalemin ödenmemiş kısmını (kalem − ödenmiş paylar) yeni paylara böler. Birikimli yuvarlama: i. parça
/// = yuvarla(kalan × ilk i payın toplamı) − yuvarla(kalan × ilk i−1 payın toplamı); paylar kalanın
/// tamamıysa parçaların toplamı kuruşu kuruşuna kalana eşittir. Tutarlar 2, miktar 3 haneye yuvarlanır.
/// </summary>
public static class BillShareAllocator
{
    public static IReadOnlyList<LineShareAmounts> Allocate(
        LineShareAmounts line, ShareFraction paidFraction, LineShareAmounts paidAmounts, IReadOnlyList<ShareFraction> shares)
    {
        var restFraction = ShareFraction.One - paidFraction;
        // Rejects negative shares, a paid fraction above 1, and shares that sum to more than 1 −
        // paid. Shares that sum to less are allowed and leave part of the line unallocated.
        if (shares.Any(s => s.Sign < 0) || restFraction.Sign < 0
            || shares.Aggregate(ShareFraction.Zero, (acc, s) => acc + s) > restFraction)
            throw new ArgumentException("Payların toplamı kalemin ödenmemiş kısmını aşıyor.", nameof(shares));

        var rest = line - paidAmounts;
        var result = new List<LineShareAmounts>(shares.Count);
        var done = ShareFraction.Zero;
        var before = LineShareAmounts.Zero;
        foreach (var share in shares)
        {
            done += share;
            // The rest amounts already stand for only the unpaid part, so the running total is
            // scaled by 1/restFraction. With 1/2 paid and shares 1/4 and 1/4, the ratios are 1/2
            // and then 1.
            var ratio = restFraction.Sign == 0 ? ShareFraction.Zero : done / restFraction;
            var upTo = new LineShareAmounts(
                Math.Round(ratio.Times(rest.Quantity), 3, MidpointRounding.AwayFromZero),
                Math.Round(ratio.Times(rest.Discount), 2, MidpointRounding.AwayFromZero),
                Math.Round(ratio.Times(rest.Tax), 2, MidpointRounding.AwayFromZero),
                Math.Round(ratio.Times(rest.Gross), 2, MidpointRounding.AwayFromZero));
            // Rounding running totals keeps each rounding error from adding up. Rest gross 10.00
            // split into three shares of 1/3 gives running totals 3.33, 6.67 and 10.00, so the
            // pieces are 3.33, 3.34 and 3.33, which sum to exactly 10.00.
            result.Add(upTo - before);
            before = upTo;
        }
        return result;
    }
}
