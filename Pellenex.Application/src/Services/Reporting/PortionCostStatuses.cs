namespace Pellenex.Application.Services.Reporting;

/// <summary>The cost-confidence labels a portion or an item may carry.</summary>
public static class PortionCostStatuses
{
    /// <summary>
    /// Exact, case-sensitive labels; Estimated is a value of its own, not a form of Partial.
    /// </summary>
    public const string Known = "Known";
    public const string Partial = "Partial";
    public const string Unknown = "Unknown";
    public const string Estimated = "Estimated";
}
