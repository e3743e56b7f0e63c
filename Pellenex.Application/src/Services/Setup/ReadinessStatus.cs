namespace Pellenex.Application.Services.Setup;

/// <summary>The three verdicts a readiness line may carry.</summary>
public static class ReadinessStatus
{
    /// <summary>
    /// Lower-case values, unlike the PascalCase status sets here; compare them exactly.
    /// </summary>
    public const string Ok = "ok";
    public const string Warning = "warning";
    public const string Error = "error";
}
