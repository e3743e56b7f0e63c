using System.Net.Sockets;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Domain.Printing;

namespace Pellenex.Api.Printing;

/// <summary>Ağ yazıcısına ham TCP (varsayılan port 9100) ile bağlanan taşıma ve yoklama.</summary>
public sealed class TcpPrinterTransportFactory : IReceiptTransportFactory, IPrinterProbe
{
    public const int DefaultPort = 9100;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);

    public IReceiptTransport Create(PrinterTransportKind kind, string target, int? port) =>
        kind == PrinterTransportKind.Network
            ? new TcpReceiptTransport(target, port ?? DefaultPort)
            : throw new PrinterTransportException($"Desteklenmeyen yazıcı bağlantı türü: {kind}.");

    public async Task<bool> ProbeAsync(PrinterTransportKind kind, string target, int? port, CancellationToken ct = default)
    {
        if (kind != PrinterTransportKind.Network)
            return false;
        try
        {
            using var client = await ConnectAsync(target, port ?? DefaultPort, ct).ConfigureAwait(false);
            return true;
        }
        catch (PrinterTransportException)
        {
            return false;
        }
    }

    internal static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return client;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new PrinterTransportException($"Yazıcıya bağlanılamadı ({host}:{port}).", ex);
        }
    }

    private sealed class TcpReceiptTransport(string host, int port) : IReceiptTransport
    {
        public async Task SendAsync(byte[] data, CancellationToken ct = default)
        {
            using var client = await ConnectAsync(host, port, ct).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(SendTimeout);
            try
            {
                var stream = client.GetStream();
                await stream.WriteAsync(data, timeout.Token).ConfigureAwait(false);
                await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Bağlantı kurulduktan sonraki hata: baytların bir kısmı yazıcıya ulaşmış olabilir.
                throw new PrinterTransportException($"Yazıcıya gönderim yarıda kaldı ({host}:{port}).", ex, bytesMayHaveBeenWritten: true);
            }
        }
    }
}
