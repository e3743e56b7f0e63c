using System.Security.Cryptography;
using Pellenex.Api.LanCert;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Tls;

/// <summary>HTTPS dinleyicisinin ayarları ("Tls" bölümü).</summary>
public sealed class TlsOptions
{
    public const string SectionName = "Tls";

    /// <summary>Cihazların bağlandığı HTTPS portu.</summary>
    public int HttpsPort { get; set; } = 5056;

    /// <summary>Kendinden imzalı sertifika dosyası; boşsa CommonApplicationData/Pellenex/tls/server.pfx.</summary>
    public string? CertificatePath { get; set; }

    public string ResolveCertificatePath() => !string.IsNullOrWhiteSpace(CertificatePath)
        ? Path.GetFullPath(CertificatePath)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "tls", "server.pfx");

    public static TlsOptions Get(IConfiguration configuration) =>
        configuration.GetSection(SectionName).Get<TlsOptions>() ?? new TlsOptions();
}

/// <summary>Cihazlara bildirilen gerçekleşmiş TLS durumu: adresler, port ve kendinden imzalı sertifikanın parmak izi.</summary>
public sealed class TlsRuntimeState(TlsCertificateProvider provider, CertHolder holder, IOptions<TlsOptions> options)
{
    public IReadOnlyList<string> Hosts { get; } = provider.Hosts;
    public int HttpsPort { get; } = options.Value.HttpsPort;
    public string CertSha256 { get; } = holder.Fallback.GetCertHashString(HashAlgorithmName.SHA256);
    public DateTime? CertNotAfterUtc { get; } = holder.Fallback.NotAfter.ToUniversalTime();
}
