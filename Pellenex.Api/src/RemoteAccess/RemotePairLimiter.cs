/*
 * Holds one fixed-window rate limiter from which the remote gate requests a permit for each remote
 * pairing request; the permit count and window minutes come from RemoteAccessOptions, each clamped
 * to at least 1.
 */
using System.Threading.RateLimiting;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.RemoteAccess;

public sealed class RemotePairLimiter : IDisposable
{
    private readonly FixedWindowRateLimiter _limiter;

    public RemotePairLimiter(IOptions<RemoteAccessOptions> options)
    {
        var settings = options.Value;
        _limiter = new FixedWindowRateLimiter(new FixedWindowRateLimiterOptions
        {
            PermitLimit = Math.Max(1, settings.PairGlobalPermitLimit),
            Window = TimeSpan.FromMinutes(Math.Max(1, settings.PairGlobalWindowMinutes)),
            QueueLimit = 0,
            AutoReplenishment = true
        });
    }

    /// <summary>
    /// With QueueLimit 0, a refused attempt fails at once.
    /// </summary>
    public RateLimitLease TryAcquire() => _limiter.AttemptAcquire();

    public void Dispose() => _limiter.Dispose();
}
