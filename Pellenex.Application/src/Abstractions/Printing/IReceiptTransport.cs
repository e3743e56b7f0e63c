namespace Pellenex.Application.Abstractions.Printing;

/// <summary>Sends raw printer bytes to a device.</summary>
public interface IReceiptTransport
{
    /// <summary>
    /// data is already encoded printer bytes; the transport only delivers them.
    /// </summary>
    Task SendAsync(byte[] data, CancellationToken ct = default);
}
