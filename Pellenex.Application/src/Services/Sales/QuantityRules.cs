/*
 * Accepts a quantity only when rounding it to four decimals leaves it unchanged, so 1.23456 fails.
 */
namespace Pellenex.Application.Services.Sales;

internal static class QuantityRules
{
    public static bool HasValidScale(decimal quantity) => quantity == decimal.Round(quantity, 4);
}
