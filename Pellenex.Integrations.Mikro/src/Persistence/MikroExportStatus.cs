/*
 * Exact lowercase strings kept in the export status column; stored statuses must be compared
 * against these same values.
 */
namespace Pellenex.Integrations.Mikro.Persistence;

/// <summary>MikroExports.Status değerleri.</summary>
public static class MikroExportStatus
{
    public const string Pending = "pending";
    public const string Sending = "sending";
    public const string Sent = "sent";
    public const string Failed = "failed";
    public const string Unknown = "unknown";
}
