/*
 * Reads the real clock: UtcNow in UTC, NowOffset as local time with its offset.
 */
using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Time;

internal sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTimeOffset NowOffset => DateTimeOffset.Now;
}
