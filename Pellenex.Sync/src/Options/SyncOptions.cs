using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Sync.Options;

/// <summary>Sync background-processor configuration (Sync section).</summary>
public sealed class SyncOptions
{
    /// <summary>
    /// Name of the configuration section these options are read from.
    /// </summary>
    public const string SectionName = "Sync";

    public bool AllowUnsafeMultiBranch { get; set; }

    /// <summary>Deployment/runtime role assertion for this node.</summary>
    public string Role { get; set; } = "Branch";

    /// <summary>This node's branch id. Required.</summary>
    public Guid BranchId { get; set; }

    /// <summary>Base URL of the central Pellenex server.</summary>
    public string ServerBaseUrl { get; set; } = string.Empty;

    /// <summary>API key the central server expects (matches the server's Sync:ApiKey).</summary>
    public string ApiKey { get; set; }

    /// <summary>This branch's own provisioned sync credential.</summary>
    public string BranchKey { get; set; }

    /// <summary>How often this branch's local reconciliation summaries are published.</summary>
    public TimeSpan SummaryInterval { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>How often this branch reports its own operational status readout to the central server. Deliberately independent of <see cref="SummaryInterval"/>.</summary>
    public TimeSpan StatusInterval { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Maximum outbox envelopes posted in one push.</summary>
    public int PushBatchSize { get; set; } = 100;

    /// <summary>Maximum master change-log envelopes requested per pull.</summary>
    public int PullBatchSize { get; set; } = 200;

    /// <summary>Delay between outbox-processor iterations.</summary>
    public TimeSpan PushInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Delay between inbox-processor iterations.</summary>
    public TimeSpan PullInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Maximum apply attempts per inbox operation (at least 1).</summary>
    public int MaxApplyAttempts { get; set; } = 5;

    /// <summary>
    /// Age threshold for the outbox retention purge; zero or negative disables the purge.
    /// </summary>
    public TimeSpan OutboxRetention { get; set; } = TimeSpan.FromDays(30);

    /// <summary>How often the retention purge runs — at most once per interval, never per push tick.</summary>
    public TimeSpan OutboxPurgeInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// The clamp keeps at least one attempt; a MaxApplyAttempts of 0 or -3 yields MaxAttempts 1,
    /// and 5 stays 5.
    /// </summary>
    internal SyncApplyPolicy ApplyPolicy =>
        SyncApplyPolicy.Default with { MaxAttempts = Math.Max(1, MaxApplyAttempts) };
}
