/*
 * Retry limits with exponential backoff, where each further attempt doubles BaseBackoff until
 * MaxBackoff caps it.
 */
namespace Pellenex.Application.Abstractions.Sync;

public sealed record SyncApplyPolicy(
    int MaxAttempts,
    TimeSpan BaseBackoff,
    TimeSpan MaxBackoff)
{
    public static SyncApplyPolicy Default { get; } = new(
        MaxAttempts: 5,
        BaseBackoff: TimeSpan.FromSeconds(5),
        MaxBackoff: TimeSpan.FromHours(1));

    public TimeSpan BackoffFor(int attempt)
    {
        var exponent = Math.Clamp(attempt - 1, 0, 20);
        // With the defaults, attempt 3 gives 5s×4 = 20s, and attempt 12 gives 10240s, which is
        // over one hour, so MaxBackoff is returned. Attempts below 1 clamp to exponent 0 and get
        // BaseBackoff.
        var ticks = BaseBackoff.Ticks * (1L << exponent);
        return ticks <= 0 || ticks > MaxBackoff.Ticks ? MaxBackoff : TimeSpan.FromTicks(ticks);
    }
}
