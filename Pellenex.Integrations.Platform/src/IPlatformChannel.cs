using Pellenex.Integrations.Platform.Persistence;

namespace Pellenex.Integrations.Platform;

/// <summary>
/// One delivery/order platform behind the shared ingest and fulfillment engine.
/// </summary>
public interface IPlatformChannel
{
    /// <summary>
    /// This key filters stored rows and feeds the derived command and void ids, so changing it
    /// separates existing rows.
    /// </summary>
    string Platform { get; }
    /// <summary>
    /// Shown in logs and in the sale cancel reason.
    /// </summary>
    string DisplayName { get; }
    string PaymentMethodCode { get; }
    string PaymentMethodName { get; }

    /// <summary>User-facing message for a failed acceptance.</summary>
    string AcceptFailedMessage { get; }

    /// <summary>
    /// Raw order body → normalized order.
    /// </summary>
    PlatformOrder ParseOrder(string rawJson);

    Task<ChannelBranchOptions> GetBranchOptionsAsync(Guid branchId, CancellationToken ct);

    /// <summary>
    /// Why an order cannot be accepted, from the order context and branch
    /// options. Empty means acceptable.
    /// </summary>
    IReadOnlyList<RejectReason> RejectReasonsFor(string orderType, bool isTest, ChannelBranchOptions options);

    /// <summary>
    /// Branches to sync for this platform.
    /// </summary>
    Task<IReadOnlyList<ChannelBranch>> ListActiveBranchesAsync(CancellationToken ct);

    /// <summary>
    /// Pull new orders for a branch and store them.
    /// </summary>
    Task PullAsync(ChannelBranch branch, CancellationToken ct);

    /// <summary>Commands a local fulfillment status demands (enqueue side).</summary>
    IReadOnlyList<string> CommandsFor(string fulfillmentStatus, string orderType);

    /// <summary>Sends one command to the platform.</summary>
    Task<CommandSendResult> SendCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct);

    /// <summary>
    /// Observe whether a posted command reached the platform yet: Unchanged to
    /// keep waiting, Sent once the platform confirms it, Lost when
    /// it must be re-sent, Failed/Skipped for a non-retryable answer.
    /// </summary>
    Task<CommandPollResult> PollCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct);
}

/// <summary>Result of checking a posted command.</summary>
public enum PollOutcome
{
    /// <summary>
    /// The sync saves nothing, so the command stays posted and is polled next round.
    /// </summary>
    Unchanged,
    Sent,
    Skipped,
    Failed,
    Lost
}

/// <summary>
/// Order types the shared sync understands.
/// </summary>
public static class OrderTypes
{
    public const string Pickup = "Pickup";
    public const string VendorDelivery = "VendorDelivery";
    public const string OwnDelivery = "OwnDelivery";
}

/// <summary>
/// Result of sending a command to a platform.
/// </summary>
public enum CommandOutcome
{
    Sent,
    /// <summary>
    /// Accepted but not yet confirmed. Order commands are polled later, while availability treats
    /// this as sent.
    /// </summary>
    Posted,
    /// <summary>
    /// Retried with backoff; Permanent, and any unlisted outcome, ends as failed.
    /// </summary>
    Transient,
    Permanent,
    Skipped
}
