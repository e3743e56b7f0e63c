using System.Security.Cryptography;

namespace Pellenex.Application.Services.GiftCards;

/// <summary>
/// Printed gift card numbers: a fixed "HK" prefix, 16 random digits, and a Luhn check digit — 19
/// characters total. A mistyped or misread digit fails the Luhn check, so it turns into an explicit
/// "wrong number, re-enter" instead of a wrong card being sold from or redeemed.
/// </summary>
public static class GiftCardNumbers
{
    public const string Prefix = "HK";
    public const int Length = 19;
    private const int RandomDigits = 16;

    /// <summary>A fresh printable card number: "HK" + 16 random digits + Luhn check digit (19 chars).</summary>
    public static string Generate()
    {
        // 16 random digits plus one trailing slot for the check digit.
        Span<char> digits = stackalloc char[RandomDigits + 1];
        for (var i = 0; i < RandomDigits; i++)
        {
            // Each digit is drawn uniformly from 0–9 from a cryptographic source.
            digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        digits[RandomDigits] = (char)('0' + LuhnCheckDigit(digits[..RandomDigits]));
        return Prefix + new string(digits);
    }

    /// <summary>
    /// Upper-case trimmed number, or null when the value is not a well-formed card number.
    /// </summary>
    public static string? Normalize(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToUpperInvariant() is { } normalized && IsWellFormed(normalized) ? normalized : null;

    /// <summary>The operator's intent: this input is a gift-card number, not a product barcode.</summary>
    public static bool LooksLikeGiftCard(string? raw) => raw is not null && raw.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsWellFormed(string s)
    {
        // The prefix check is case-sensitive. Normalize upper-cases first, so "hk…" passes through
        // Normalize but fails when passed here directly.
        if (s.Length != Length || !s.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Everything after the prefix must be digits: 16 payload digits plus the check digit.
        var digits = s.AsSpan(Prefix.Length);
        foreach (var c in digits)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        // Recomputes the check digit over the first 16 digits and compares it with the last
        // character.
        return LuhnCheckDigit(digits[..^1]) == digits[^1] - '0';
    }

    /// <summary>
    /// Luhn check digit for the digit string a card number's payload carries (without the Prefix) — the
    /// final character appended to that payload.
    /// </summary>
    private static int LuhnCheckDigit(ReadOnlySpan<char> digits)
    {
        var sum = 0;
        // Doubling starts at the rightmost payload digit because the check digit will sit to its
        // right.
        var doubleIt = true;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i] - '0';
            if (doubleIt)
            {
                d *= 2;
                if (d > 9)
                {
                    // Subtracting 9 equals summing the two digits of the doubled value, e.g. 7 →
                    // 14 → 5.
                    d -= 9;
                }
            }

            sum += d;
            doubleIt = !doubleIt;
        }

        // The outer modulo maps a sum already divisible by 10 to 0, not 10. Example: payload
        // 7992739871 sums to 67, so the check digit is 3.
        return (10 - (sum % 10)) % 10;
    }
}
