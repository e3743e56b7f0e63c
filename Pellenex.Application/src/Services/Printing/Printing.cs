/*
 * Holds three printer-driver health labels as string constants, so any comparison against them is
 * an exact text match.
 */
namespace Pellenex.Application.Services.Printing;

/// <summary>The driver health classifications.</summary>
public static class PrinterHealthStatuses
{
    public const string Online = "Online";
    public const string Failover = "Failover";
    public const string Error = "Error";
}
