/*
 * Holds the external order state strings; the fulfillment sync compares a row's fulfillment status
 * against Cancelled to close the order.
 */
namespace Pellenex.Integrations.Platform;

/// <summary>External order states, kept verbatim across databases.</summary>
public static class ExternalOrderStatus
{
    public const string Pending = "Pending";
    public const string Accepting = "Accepting";
    public const string Accepted = "Accepted";
    public const string Rejected = "Rejected";
    public const string Cancelled = "Cancelled";
    public const string Failed = "Failed";
}
