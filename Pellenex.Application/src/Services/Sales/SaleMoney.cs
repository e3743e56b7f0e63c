/*
 * Rounds money to two decimals (midpoints away from zero) and accepts a value only if rounding
 * moved it by less than NoiseTolerance; TryNormalizePayments applies this to each payment's Amount
 * and ChangeGiven.
 */
namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Tutar normalizasyonu: AwayFromZero ile 2 ondalık ölçek; 0,00005'ten küçük gürültüyü
/// sessizce normalize et, daha büyüğünü ölçek hatası olarak reddet.
/// </summary>
public static class SaleMoney
{
    public const string ScaleMessage = "Tutar en fazla iki ondalık basamak içerebilir.";

    public static decimal Round(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static bool TryNormalizeAmount(decimal value, out decimal normalized)
    {
        normalized = Round(value);
        // Example: 12.34004 rounds to 12.34, a difference of 0.00004, so it is accepted; 12.345
        // rounds to 12.35, a difference of 0.005, so it is rejected.
        return Math.Abs(value - normalized) < NoiseTolerance;
    }

    public static bool TryNormalizePayments(IReadOnlyList<PaymentDto> payments,
        out IReadOnlyList<PaymentDto> normalized)
    {
        var result = new List<PaymentDto>(payments.Count);
        foreach (var payment in payments)
        {
            if (!TryNormalizeAmount(payment.Amount, out var amount)
                || !TryNormalizeAmount(payment.ChangeGiven, out var change))
            {
                // One bad amount or change fails the whole list, and the caller gets the input
                // list back.
                normalized = payments;
                return false;
            }
            // A payment whose values did not change is kept as the same instance.
            result.Add(amount == payment.Amount && change == payment.ChangeGiven
                ? payment
                : payment with { Amount = amount, ChangeGiven = change });
        }
        normalized = result;
        return true;
    }

    private const decimal NoiseTolerance = 0.00005m;
}
