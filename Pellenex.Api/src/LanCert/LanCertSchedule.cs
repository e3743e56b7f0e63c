using System.Text;
using System.Security.Cryptography;

namespace Pellenex.Api.LanCert;

public static class LanCertSchedule
{
    /// <summary>Makine başına sabit ofsetin üst sınırı</summary>
    public static readonly TimeSpan MaxJitterOffset = TimeSpan.FromHours(12);

    /// <summary>
    /// Indexed by consecutive failures minus one; counts beyond four stay at 24 hours.
    /// </summary>
    private static readonly TimeSpan[] Backoffs =
    {
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(24),
    };

    /// <summary>
    /// Yenileme zamanı: kalan süre geçerlilik penceresinin üçte birinin altına indiğinde (30 gün pencere ise 10 gün).
    /// </summary>
    public static bool ShouldRenew(DateTime notBeforeUtc, DateTime notAfterUtc, DateTime nowUtc)
    {
        var window = notAfterUtc - notBeforeUtc;
        // A zero or negative window counts as due right away.
        if (window <= TimeSpan.Zero)
            return true;
        // E.g. a 90-day window renews once fewer than 30 days remain.
        return notAfterUtc - nowUtc < window / 3;
    }

    /// <summary>Kritik uyarı zamanı: kalan süre geçerlilik penceresinin altıda birinin altında (15 gün pencere ise 2,5 gün).</summary>
    public static bool ShouldWarn(DateTime notBeforeUtc, DateTime notAfterUtc, DateTime nowUtc)
    {
        var window = notAfterUtc - notBeforeUtc;
        // E.g. a 90-day window warns once fewer than 15 days remain; a non-positive window always
        // warns.
        return window <= TimeSpan.Zero || notAfterUtc - nowUtc < window / 6;
    }

    /// <summary>
    /// Makine başına sabit [0, <see cref="MaxJitterOffset" />) ofset — makinelerin sunucuya
    /// aynı anda başvurmasını önler.
    /// </summary>
    public static TimeSpan FixedOffset(string machineId)
    {
        // The same machine id always gives the same offset, across restarts too.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("pellenex-lancert|" + machineId));
        var part = BitConverter.ToUInt32(digest, 0);
        // The first four digest bytes scale to 0–12 hours; part equal to uint.MaxValue would give
        // exactly 12 hours, hence the cap below.
        var ticks = (long)(MaxJitterOffset.Ticks * (part / (double)uint.MaxValue));
        return TimeSpan.FromTicks(Math.Min(ticks, MaxJitterOffset.Ticks - 1));
    }

    /// <summary>Periyoda ±%10 jitter uygular</summary>
    public static TimeSpan Jittered(TimeSpan period, double random01)
        => TimeSpan.FromTicks((long)(period.Ticks * (0.9 + 0.2 * Math.Clamp(random01, 0, 1))));

    /// <summary>
    /// Geri çekilme: 15dk → 1sa → 6sa → 24sa sonra tavan; sunucunun bildirdiği yeniden deneme
    /// süresi daha uzunsa o kullanılır.
    /// </summary>
    public static TimeSpan Backoff(int consecutiveFailures, TimeSpan? retryAfter = null)
    {
        // Zero or negative counts map to the first step.
        var planned = Backoffs[Math.Clamp(consecutiveFailures - 1, 0, Backoffs.Length - 1)];
        return retryAfter is { } hint && hint > planned ? hint : planned;
    }
}
