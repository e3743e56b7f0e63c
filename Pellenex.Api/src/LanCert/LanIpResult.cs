namespace Pellenex.Api.LanCert;

/// <summary>IP kaydının sonucu.</summary>
public sealed record LanIpResult(string Hostname, int Ttl, bool Changed);
