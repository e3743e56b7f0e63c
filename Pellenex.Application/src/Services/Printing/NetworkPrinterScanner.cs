// NetworkPrinterScanner — bilinen IP'leri bilmeyen terminal/admin için LAN'da 9100 portlu
// (JetDirect raw print, fiş/etiket yazıcılarının neredeyse evrensel standardı) kağıt
// yazıcısı adaylarını bulur. Yalnızca keşif yapar; yazdırma yolu değişmiyor.

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// One open port found during a scan; HostName is null when the reverse lookup fails or takes
/// longer than 600 ms.
/// </summary>
public sealed record NetworkPrinterCandidate(string Address, int Port, string? HostName);

public sealed class NetworkPrinterScanner
{
    public const int RawPrintPort = 9100;
    /// <summary>
    /// Each connect attempt gets 300 ms, so a silent address costs at most that long per probe.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Up to 256 probes run at once, so a full /24 of 254 addresses can be probed in a single wave.
    /// </summary>
    private const int Paralellik = 256;

    // Sanal/tünel arayüzleri — LAN'daki bir kağıt yazıcısına kimsenin bağlanmadığı
    // arayüzlerde (VPN tüneli, Hyper-V/WSL sanal ağı, Docker köprüsü) tarama yapılmaz;
    // boş bir zaman aşımı için 254 adres bekletilmesinin anlamı yok.
    private static readonly string[] SanalArayuzIzleri =
    [
        "hyper-v", "wsl", "virtual", "vmware", "virtualbox", "vethernet", "loopback", "tap-", "tun"
    ];

    private readonly ILogger<NetworkPrinterScanner> _logger;

    public NetworkPrinterScanner(ILogger<NetworkPrinterScanner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Aktif arayüzlerin /24 ağındaki tüm hostları 9100 portundan dener; portu açık
    /// bulunan adresleri (çözülebildiyse host adıyla) adrese göre sıralı döndürür.
    /// </summary>
    public async Task<IReadOnlyList<NetworkPrinterCandidate>> ScanAsync(CancellationToken ct = default)
    {
        // The addresses are gathered before the scan starts so the count can be logged, and an
        // empty list returns at once without logging.
        var hedefler = HedefAdresler().ToList();
        if (hedefler.Count == 0)
            return Array.Empty<NetworkPrinterCandidate>();

        _logger.LogInformation("Ağ yazıcısı taraması: {Count} adres denenecek.", hedefler.Count);

        var bulunanlar = new List<NetworkPrinterCandidate>();
        var kilit = new object();
        // When ct is cancelled, ForEachAsync stops with a cancellation exception rather than
        // returning a partial list.
        await Parallel.ForEachAsync(hedefler,
            new ParallelOptions { MaxDegreeOfParallelism = Paralellik, CancellationToken = ct },
            async (adres, token) =>
            {
                if (!await PortAcikMi(adres, RawPrintPort, token).ConfigureAwait(false))
                    return;

                var hostAdi = await HostAdiCoz(adres).ConfigureAwait(false);
                // The lock is needed because many probe callbacks may add to the shared List at
                // the same time.
                lock (kilit)
                    bulunanlar.Add(new NetworkPrinterCandidate(adres.ToString(), RawPrintPort, hostAdi));
            }).ConfigureAwait(false);

        return bulunanlar.OrderBy(b => b.Address, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Every up, non-loopback interface whose name does not match a virtual marker is scanned
    /// across hosts .1 to .254 of each IPv4 address's first three octets. The real subnet mask is
    /// not consulted.
    /// </summary>
    private static IEnumerable<IPAddress> HedefAdresler()
    {
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up ||
                iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var ad = (iface.Name + " " + iface.Description).ToLowerInvariant();
            // The match is a plain substring test on the lowercased name and description, so any
            // interface whose text contains "tun" is skipped.
            if (SanalArayuzIzleri.Any(iz => ad.Contains(iz)))
                continue;

            foreach (var unicast in iface.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                var bytes = unicast.Address.GetAddressBytes();
                // APIPA (link-local) adresi tarama için anlamsız.
                if (bytes[0] == 169 && bytes[1] == 254)
                    continue;

                for (var son = 1; son <= 254; son++)
                {
                    if (son == bytes[3]) continue; // kendi adresi
                    yield return new IPAddress([bytes[0], bytes[1], bytes[2], (byte)son]);
                }
            }
        }
    }

    /// <summary>
    /// A connect that fails, times out or is cancelled by the caller returns false; the linked
    /// source applies both the caller's token and the 300 ms limit.
    /// </summary>
    private static async Task<bool> PortAcikMi(IPAddress adres, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ProbeTimeout);
            await client.ConnectAsync(adres, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<string?> HostAdiCoz(IPAddress adres)
    {
        try
        {
            // The reverse lookup races a 600 ms delay; if the delay wins, null is returned and the
            // lookup is left running without being awaited.
            var sorgu = Dns.GetHostEntryAsync(adres);
            var bekle = await Task.WhenAny(sorgu, Task.Delay(TimeSpan.FromMilliseconds(600))).ConfigureAwait(false);
            if (bekle != sorgu) return null;
            var entry = await sorgu.ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(entry.HostName) ? null : entry.HostName;
        }
        catch
        {
            return null;
        }
    }
}
