using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Pellenex.Api.LanCert;

/// <summary>LAN ana makine adı ve adres kuralları.</summary>
public static partial class LanHostnamePolicy
{
    [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HostnamePattern();

    /// <summary>Joker karakter içermeyen, en az iki etiketli DNS adı.</summary>
    public static bool IsValidHostname(string? hostname) =>
        !string.IsNullOrEmpty(hostname) && HostnamePattern().IsMatch(hostname);

    /// <summary>10/8, 172.16/12 veya 192.168/16 IPv4 adresi mi.</summary>
    public static bool IsRfc1918(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return address.AddressFamily == AddressFamily.InterNetwork && address.GetAddressBytes() switch
        {
            [10, ..] => true,
            [172, >= 16 and <= 31, ..] => true,
            [192, 168, ..] => true,
            _ => false
        };
    }

    public static bool TryParseLanIp(string text, out IPAddress address) =>
        IPAddress.TryParse(text, out address!) && IsRfc1918(address);
}
