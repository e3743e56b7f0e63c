namespace Pellenex.Application.Abstractions;

/// <summary>Testable time source. Business code never uses DateTime.Now / DateTime.UtcNow directly.</summary>
public interface IClock
{
    /// <summary>
    /// Tests substitute this to fix the time that business code sees.
    /// </summary>
    DateTime UtcNow { get; }
    DateTimeOffset NowOffset { get; }
}
