using System.Net;
using System.Net.Sockets;

namespace Pellenex.Api.LanCert;

/// <summary>
/// DNS-rebind tespiti: ana makine adı, bu makinenin seçilen LAN IP'sine çözülebilmelidir.
/// Yanıt verilmez veya farklı IP dönerse yönlendiricinin rebind koruması
/// özel IP yanıtlarını engelliyor olabilir.
/// </summary>
public sealed class DnsRebindProbe : IRebindProbe
{
    /// <summary>
    /// Ok only when at least one resolved address equals expected; otherwise Reason is yanit_yok,
    /// baska_ip, cozulemedi or zaman_asimi.
    /// </summary>
    public async Task<(bool Ok, string? Reason)> CheckAsync(
        string hostname, IPAddress expected, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the lookup at 8 seconds even when the caller's token never fires.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            var addresses = await Dns.GetHostAddressesAsync(hostname, cts.Token).ConfigureAwait(false);
            if (addresses.Length == 0)
                return (false, "yanit_yok");
            return addresses.Any(a => a.Equals(expected))
                ? (true, null)
                : (false, "baska_ip");
        }
        catch (SocketException)
        {
            return (false, "cozulemedi");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // kendi 8 sn zaman aşımımız; dış iptal yukarı iletilir
            return (false, "zaman_asimi");
        }
    }
}
