/*
 * Describes a barcode scanner that is connected and disconnected asynchronously, reports whether
 * it is connected, and raises the Scanned event for each read with the code and its UTC time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Hardware;

public interface IBarcodeScanner
{
    event EventHandler<BarcodeScannedEventArgs> Scanned;

    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);
}

public sealed class BarcodeScannedEventArgs : EventArgs
{
    public BarcodeScannedEventArgs(string code, DateTime atUtc)
    {
        Code = code;
        AtUtc = atUtc;
    }

    public string Code { get; }

    public DateTime AtUtc { get; }
}
