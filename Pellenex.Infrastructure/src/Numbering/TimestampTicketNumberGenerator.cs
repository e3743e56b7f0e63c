/*
 * Builds ticket numbers from a prefix the caller gives, UTC time to the second and a counter that
 * runs for the life of the instance.
 */
using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Numbering;

internal sealed class TimestampTicketNumberGenerator : ITicketNumberGenerator
{
    private readonly IClock _clock;
    private int _counter;

    public TimestampTicketNumberGenerator(IClock clock) => _clock = clock;

    public string Next(string prefix)
    {
        var now = _clock.UtcNow;
        // The increment is atomic, so concurrent calls get distinct values, and the first call
        // yields 0001.
        var counter = Interlocked.Increment(ref _counter);
        return $"{prefix}-{now:yyyyMMdd-HHmmss}-{counter:D4}";
    }
}
