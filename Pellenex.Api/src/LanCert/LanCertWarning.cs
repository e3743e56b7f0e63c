namespace Pellenex.Api.LanCert;

/// <summary>Sertifika durumuna eklenen uyarı: kod ve açıklama.</summary>
public sealed record LanCertWarning(string Code, string Message);
