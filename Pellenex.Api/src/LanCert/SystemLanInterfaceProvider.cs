/*
 * Builds the IPv4 address list of network adapters that are up, skipping loopback and tunnel
 * adapters, with one LanInterface per unicast address.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Pellenex.Api.LanCert;

/// <summary>Üretim <see cref="ILanInterfaceProvider"/> uygulaması — işletim sisteminden anlık IPv4 listesi okur. Loopback, tünel ve
/// devre dışı arayüzler dışarıda bırakılır.</summary>
public sealed class SystemLanInterfaceProvider : ILanInterfaceProvider
{
    public IReadOnlyList<LanInterface> Enumerate()
    {
        var results = new List<LanInterface>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var ipProps = nic.GetIPProperties();
            bool hasGateway = ipProps.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                                               && !g.Address.Equals(IPAddress.Any));
            // An adapter with several IPv4 addresses yields several entries; IPv6 addresses are
            // skipped.
            foreach (var unicast in ipProps.UnicastAddresses.Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                results.Add(new LanInterface(nic.Name, unicast.Address, hasGateway, nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));
        }
        return results;
    }
}
