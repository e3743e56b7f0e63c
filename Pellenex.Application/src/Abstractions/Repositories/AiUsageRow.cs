namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Reporting row for one AI call (no secrets, no tenant text).</summary>
public sealed class AiUsageRow
{
    public Guid Id { get; set; }

    public DateTime AtUtc { get; set; }

    public string Model { get; set; } = "";

    /// <summary>'image_design' | 'translate' | 'insight'</summary>
    public string Purpose { get; set; } = "";

    public int InputTokens { get; set; }

    public int OutputTokens { get; set; }

    /// <summary>
    /// decimal keeps sums of many small per-call costs free of binary rounding drift.
    /// </summary>
    public decimal CostUsd { get; set; }

    /// <summary>
    /// Defaults to true, so a failed call must set it false explicitly.
    /// </summary>
    public bool Ok { get; set; } = true;
}
