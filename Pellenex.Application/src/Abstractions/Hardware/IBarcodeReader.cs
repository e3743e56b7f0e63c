namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Barcode scanner that raises <see cref="Scanned"/> for each read code.</summary>
public interface IBarcodeReader : IAsyncDisposable
{
    /// <summary>
    /// Nullable because it has no handlers until a caller subscribes.
    /// </summary>
    event EventHandler<BarcodeScannedEventArgs>? Scanned;

    bool IsEnabled { get; }

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}
