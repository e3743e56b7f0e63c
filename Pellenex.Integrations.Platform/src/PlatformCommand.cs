/*
 * PlatformOrder carries one parsed platform order along with totals and flags derived from its
 * fields. PlatformText supplies helpers that mask phone numbers and strip NUL characters.
 */
namespace Pellenex.Integrations.Platform;

public sealed record PlatformOrder(
    string Token,
    string Code,
    string ShortCode,
    string OrderType,
    bool IsTest,
    bool IsPreOrder,
    string PaymentStatus,
    string PaymentType,
    string CustomerName,
    string CustomerPhone,
    string Address,
    string CustomerComment,
    DateTime? ExpiryUtc,
    IReadOnlyList<PlatformOrderLine> Lines,
    string PriceJson,
    string? SourceApp = null,
    decimal? ReferenceTotal = null)
{
    public decimal LinesTotal => Lines.Sum(l => l.PaidPrice);

    /// <summary>
    /// Uses ReferenceTotal when it is given. Otherwise it sums the lines, so with no reference and
    /// lines paid at 40 and 25.5 the basis is 65.5.
    /// </summary>
    public decimal MismatchBasis => ReferenceTotal ?? LinesTotal;

    public bool IsPaid => PaymentStatus == "paid";

    public bool IsDelivery => OrderType is "VendorDelivery" or "OwnDelivery";
}

public static class PlatformText
{
    public static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;

        // Keeps only the digits and shows the last four. "+90 532 111 22 33" has 12 digits, giving
        // eight stars followed by "2233". Four or fewer digits give "***".
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return digits.Length > 4
            ? new string('*', digits.Length - 4) + digits[^4..]
            : "***";
    }

    public static string? Clean(string? s) => s?.Replace("\0", "", StringComparison.Ordinal);

    public static string StripNul(string rawJson) =>
        rawJson.Replace("\\u0000", "", StringComparison.OrdinalIgnoreCase);
}
