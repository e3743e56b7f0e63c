/*
 * Holds the verbatim status and kind strings for staged platform commands; the sync service writes
 * a CommandStatus after each send or poll, and it polls posted rows instead of re-sending them.
 */
namespace Pellenex.Integrations.Platform.Persistence;

/// <summary>
/// Status values of the command staging rows, stored verbatim.
/// </summary>
public static class CommandStatus
{
    public const string Pending = "pending";
    public const string Posted = "posted";
    public const string Sent = "sent";
    public const string Skipped = "skipped";
    public const string Failed = "failed";
}

public static class CommandKinds
{
    public const string Accept = "accept";
    public const string Reject = "reject";
    public const string Prepared = "prepared";
    public const string PickedUp = "picked-up";
    public const string Delivered = "delivered";
    /// <summary>
    /// Used for availability sends, which go out as one-off commands rather than queued rows.
    /// </summary>
    public const string ProductAvailability = "product_availability";
}
