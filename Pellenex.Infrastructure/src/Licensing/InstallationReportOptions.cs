/*
 * Settings for the Licensing:InstallationReport section; defaults are enabled, a 60-second first
 * delay and a six-hour interval.
 */
namespace Pellenex.Infrastructure.Licensing;

public sealed class InstallationReportOptions
{
    public const string SectionName = "Licensing:InstallationReport";

    public bool Enabled { get; set; } = true;
    public int InitialDelaySeconds { get; set; } = 60;
    public int IntervalHours { get; set; } = 6;
}
