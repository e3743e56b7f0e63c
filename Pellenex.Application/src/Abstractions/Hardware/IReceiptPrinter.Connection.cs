namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Receipt printer, optionally driving an attached cash drawer.</summary>
public partial interface IReceiptPrinter : IAsyncDisposable
{
    bool IsConnected { get; }

    /// <summary>
    /// Drives a drawer attached to the printer rather than a standalone ICashDrawer.
    /// </summary>
    Task OpenCashDrawerAsync(CancellationToken ct = default);
    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
}
