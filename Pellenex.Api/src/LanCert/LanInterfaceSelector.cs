using System.Net;

namespace Pellenex.Api.LanCert;

/// <summary>Yalnız RFC1918 adresleri değerlendirilir. <c>preferredIp</c> bu arayüzlerden birine denk geliyorsa o döner; aksi halde
/// tercih sırası: gateway'i olan > kablolu > adresin sıralı karşılaştırması.</summary>
public static class LanInterfaceSelector
{
    public static IPAddress? Select(IEnumerable<LanInterface> interfaces, string? preferredIp = null)
    {
        var filtered = interfaces.Where(i => LanHostnamePolicy.IsRfc1918(i.Address)).ToList();
        // preferredIp wins only if it equals a private address actually present; otherwise it is
        // silently ignored and normal ranking applies.
        if (!string.IsNullOrWhiteSpace(preferredIp) &&
            LanHostnamePolicy.TryParseLanIp(preferredIp.Trim(), out var wanted) &&
            filtered.Any(i => i.Address.Equals(wanted)))
            return wanted;

        return filtered
            .OrderByDescending(i => i.HasGateway)
            .ThenBy(i => i.IsWireless)
            .ThenBy(i => i.Address.ToString(), StringComparer.Ordinal)
            .Select(i => i.Address)
            .FirstOrDefault();
    }
}
