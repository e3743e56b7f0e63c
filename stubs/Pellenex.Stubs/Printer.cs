// Stand-in for network ESC/POS printers (raw TCP, port 9100): keeps the bytes each connection sent.
// Printer:Ports (default "9100", comma list) on 127.0.0.1; GET /test/printer reads what was printed.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Pellenex.Stubs;

public sealed record PrintJob(int Port, DateTime ReceivedAtUtc, byte[] Data);

public sealed class PrinterSink(IConfiguration config) : BackgroundService
{
    public static readonly ConcurrentQueue<PrintJob> Jobs = new();

    protected override Task ExecuteAsync(CancellationToken ct) =>
        Task.WhenAll((config["Printer:Ports"] ?? "9100").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => ListenAsync(int.Parse(p), ct)));

    private static async Task ListenAsync(int port, CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = ReceiveAsync(client, port, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private static async Task ReceiveAsync(TcpClient client, int port, CancellationToken ct)
    {
        using (client)
        {
            using var ms = new MemoryStream();
            // Nothing is written back, so a real-time status request (DLE EOT) gets no reply here,
            // unlike an ESC/POS printer; the bytes are kept, never printed.
            try { await client.GetStream().CopyToAsync(ms, ct); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            if (ms.Length > 0) Jobs.Enqueue(new PrintJob(port, DateTime.UtcNow, ms.ToArray()));
        }
    }
}

public static class PrinterRoutes
{
    public static void MapPrinter(this WebApplication app) =>
        app.MapGet("/test/printer", () => PrinterSink.Jobs.Select(j => new { port = j.Port, receivedAtUtc = j.ReceivedAtUtc, length = j.Data.Length, base64 = Convert.ToBase64String(j.Data) }));
}
