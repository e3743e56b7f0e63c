/*
 * Scale contract: ReadAsync yields weight, unit code and stability flag, while TareAsync and
 * ZeroAsync are separate commands.
 */
namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Weighing scale.</summary>
public interface IScale : IAsyncDisposable
{
    bool IsConnected { get; }

    Task<ScaleReading> ReadAsync(CancellationToken ct = default);
    Task TareAsync(CancellationToken ct = default);
    Task ZeroAsync(CancellationToken ct = default);
}
