namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Cash drawer that can be opened on demand.</summary>
public interface ICashDrawer
{
    /// <summary>
    /// Async and cancellable, so a slow device need not block the caller.
    /// </summary>
    Task OpenAsync(CancellationToken ct = default);
}
