namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Reporting/metadata row for ai_settings — chain-level model + monthly cap.
/// </summary>
public sealed class AiSettingsRow
{
    public string Model { get; set; } = "claude-sonnet-5-5";

    /// <summary>
    /// The cap is 5 USD when no value is set.
    /// </summary>
    public decimal MonthlyCapUsd { get; set; } = 5m;
}
