namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// What a manual discount is against.
/// </summary>
public static class ManualDiscountModes
{
    /// <summary>
    /// Exact, case-sensitive mode names; compare against these constants, not literals.
    /// </summary>
    public const string Percent = "Percent";
    public const string Amount = "Amount";
}
