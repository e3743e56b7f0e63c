namespace Pellenex.Api.LanCert;

/// <summary>
/// LAN sertifikası durum çıktısı.
/// </summary>
public sealed record LanCertStatusDto(
    bool Enabled,
    string Mode,
    string? Hostname,
    DateTime? NotAfterUtc,
    string? LastIp,
    bool RebindSuspected,
    string? LastError,
    DateTime? NextAttemptUtc,
    IReadOnlyList<LanCertWarning> Warnings);

/// <summary>
/// Dashboard uyarı satırı.
/// Code: "renewal_failing" | "license_unavailable" | "rebind_suspected" | "cert_expired"
/// </summary>
public sealed record LanCertWarning(string Code, string Message);
