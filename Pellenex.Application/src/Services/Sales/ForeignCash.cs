/*
 * Checks and records cash payments made in a foreign currency. ValidateAsync walks a payment list
 * and returns the error for the first foreign payment that is incomplete, not plain cash, badly
 * coded or sized, has no active stored rate, or carries a rate that differs from the stored one.
 * Apply then copies the foreign fields onto a Payment entity and recomputes the TRY equivalent
 * with Equivalent. RejectIfAny serves flows that accept no foreign payment at all.
 */
using System.Text.RegularExpressions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales;

public static partial class ForeignCash
{
    public const string RateChangedMessage = "Döviz kuru değişti; ödeme ekranını kapatıp yeniden açın.";
    public const string UnsupportedMessage = "Döviz ile ödeme bu işlemde kullanılamaz; yalnız masa/adisyon tahsilatında alınır.";

    /// <summary>
    /// Matches exactly three uppercase letters A to Z, so lowercase input must pass through
    /// NormalizeCode first, as ValidateAsync and Apply do.
    /// </summary>
    [GeneratedRegex("^[A-Z]{3}$")]
    private static partial Regex CodePattern();

    /// <summary>
    /// Rounds to 2 decimals with midpoints going away from zero: 10.5 at 3.333 is 34.9965 and
    /// becomes 35.00, and 1 at 0.125 becomes 0.13.
    /// </summary>
    public static decimal Equivalent(decimal foreignAmount, decimal rate)
        => Math.Round(foreignAmount * rate, 2, MidpointRounding.AwayFromZero);

    /// <summary>Para birimi, döviz tutarı ya da kurdan biri dolu olan ödeme dövizlidir.</summary>
    public static bool IsForeign(PaymentDto p) => p.ForeignCurrency is not null || p.ForeignAmount is not null || p.ExchangeRate is not null;

    public static string NormalizeCode(string code)
        => code.Trim().ToUpperInvariant();

    /// <summary>
    /// Null-safe, and rejects "TRY", the currency that the stored RateToTry converts into.
    /// </summary>
    public static bool IsValidCode(string code)
        => code is not null && CodePattern().IsMatch(code) && code != "TRY";

    /// <summary>
    /// Fails as soon as any payment has any foreign field set, and returns null otherwise,
    /// including for an empty list.
    /// </summary>
    public static Error? RejectIfAny(IReadOnlyList<PaymentDto> payments)
        => payments.Any(IsForeign) ? Error.Validation(UnsupportedMessage) : null;

    /// <summary>
    /// Returns the first failing payment's error, or null when all payments pass; non-foreign
    /// payments are skipped, so a null rates repository fails only when a foreign payment is
    /// present.
    /// </summary>
    public static async Task<Error?> ValidateAsync(
        IReadOnlyList<PaymentDto> payments,
        ICurrencyRateRepository rates,
        CancellationToken ct)
    {
        foreach (var p in payments)
        {
            if (!IsForeign(p))
                continue;
            if (rates is null)
                return Error.Validation(UnsupportedMessage);
            // All three fields must be present together, since IsForeign already matches on any
            // single one of them.
            if (p.ForeignCurrency is not { } rawCode || p.ForeignAmount is not { } foreignAmount || p.ExchangeRate is not { } rate)
                return Error.Validation("Döviz ödemesinde para birimi, döviz tutarı ve kur birlikte gönderilmeli.");
            if (p.Method != PaymentMethod.Cash || p.PaymentMethodId is not null)
                return Error.Validation("Döviz yalnız nakit ödemede kullanılabilir.");
            var code = NormalizeCode(rawCode);
            if (!IsValidCode(code))
                return Error.Validation("Para birimi geçersiz.");
            // An amount such as 10.555 fails because rounding it to 2 decimals changes it.
            if (foreignAmount <= 0 || foreignAmount != Math.Round(foreignAmount, 2))
                return Error.Validation("Döviz tutarı sıfırdan büyük ve en fazla 2 ondalık olmalı.");
            var currency = await rates.GetByCodeAsync(code, ct).ConfigureAwait(false);
            if (currency is null || !currency.IsActive)
                return Error.Validation($"{code} için güncel kur tanımlı değil.");
            // Exact decimal comparison with the stored rate; a mismatch is reported as a conflict,
            // not a validation error.
            if (currency.RateToTry != rate)
                return Error.Conflict(RateChangedMessage);
            var equivalent = Equivalent(foreignAmount, currency.RateToTry);
            // With an equivalent of 35.00 and an Amount of 30.00, this check passes, and the next
            // allows change up to 5.005, so 5.00 passes and 5.01 fails.
            if (p.Amount > equivalent)
                return Error.Validation("Ödeme tutarı verilen dövizin TL karşılığını aşamaz.");
            // A genuine sub-kurus change is only the rounding slack between two correctly
            // rounded conversions; bounding it keeps cash-fabricated change rejected.
            if (p.ChangeGiven > equivalent - p.Amount + 0.005m)
                return Error.Validation("Para üstü verilen dövizin TL karşılığını aşamaz.");
        }
        return null;
    }

    /// <summary>
    /// Reads target.Method and target.Amount, so those must be set before the call; it uses the
    /// rate sent in source and never consults stored rates, which ValidateAsync compares.
    /// </summary>
    public static void Apply(Payment target, PaymentDto source)
    {
        // Clearing first means a non-foreign or rejected source leaves no earlier foreign data on
        // target.
        target.ForeignCurrency = null;
        target.ForeignAmount = null;
        target.ExchangeRate = null;
        target.ForeignEquivalent = null;
        if (source.ForeignCurrency is not { } rawCode || source.ForeignAmount is not { } foreignAmount || source.ExchangeRate is not { } rate)
            return;
        var code = NormalizeCode(rawCode);
        // Every failed check returns quietly with the fields left cleared, and no error is raised.
        if (target.Method != PaymentMethod.Cash || !IsValidCode(code) || foreignAmount <= 0 || rate <= 0)
            return;
        var equivalent = Equivalent(foreignAmount, rate);
        if (equivalent < target.Amount)
            return;
        target.ForeignCurrency = code;
        target.ForeignAmount = foreignAmount;
        target.ExchangeRate = rate;
        target.ForeignEquivalent = equivalent;
    }
}
