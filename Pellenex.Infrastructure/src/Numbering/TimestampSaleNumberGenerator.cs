/*
 * Builds sale, stock-count and refund numbers from a fixed prefix, the injected clock's UTC time
 * to the second, and a random four-digit suffix.
 */
using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Numbering;

public sealed class TimestampSaleNumberGenerator : ISaleNumberGenerator
{
    private readonly IClock _clock;

    public TimestampSaleNumberGenerator(IClock clock) => _clock = clock;

    public string Next()
    {
        var now = _clock.UtcNow;
        // The upper bound of Next is exclusive, so suffixes run from 0 to 9998, and D4 pads them,
        // so 42 becomes 0042.
        var suffix = Random.Shared.Next(0, 9999);
        return $"INV-{now:yyyyMMdd-HHmmss}-{suffix:D4}";
    }

    public string NextStockCount()
    {
        var now = _clock.UtcNow;
        var suffix = Random.Shared.Next(0, 9999);
        return $"SAY-{now:yyyyMMdd-HHmmss}-{suffix:D4}";
    }

    public string NextRefund()
    {
        var now = _clock.UtcNow;
        var suffix = Random.Shared.Next(0, 9999);
        return $"IAD-{now:yyyyMMdd-HHmmss}-{suffix:D4}";
    }
}
