namespace Pellenex.Api.LanCert;

/// <summary>Sertifika talebinin sonucu.</summary>
public sealed record LanCertOrder(
    string Hostname,
    string Status,
    string? ChainPem,
    DateTime? NotAfter,
    string? OrderId,
    string? Error);
