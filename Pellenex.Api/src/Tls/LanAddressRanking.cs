using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Pellenex.Api.LanCert;

namespace Pellenex.Api.Tls;

/// <summary>Makinenin LAN adreslerini sıralar: IPv4 önce, özel (RFC1918) adresler önce; loopback ve link-local dışarıda.</summary>
public static class LanAddressRanking
{
    public static IEnumerable<(IPAddress Address, bool Ipv4)> SystemCandidates() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => (u.Address, u.Address.AddressFamily == AddressFamily.InterNetwork));

    public static IEnumerable<IPAddress> Order(IEnumerable<(IPAddress Address, bool Ipv4)> candidates) =>
        candidates
            .Where(c => !IPAddress.IsLoopback(c.Address) && !c.Address.IsIPv6LinkLocal
                && !(c.Ipv4 && c.Address.GetAddressBytes() is [169, 254, ..]))
            .OrderByDescending(c => c.Ipv4)
            .ThenByDescending(c => c.Ipv4 && LanHostnamePolicy.IsRfc1918(c.Address))
            .Select(c => c.Address)
            .Distinct();
}
