using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pellenex.Api.LanCert;

/// <summary>LAN sertifikası için anahtar/CSR üretimi ve sunucudan gelen zincirin anahtarla birleştirilmesi.</summary>
public static class LanCertMaterial
{
    /// <summary>P-256 anahtarı (PKCS#8) ve yalnız ana makine adını taşıyan CSR (DER).</summary>
    public static (byte[] Key, byte[] Csr) CreateKeyAndCsr(string hostname)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + hostname, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(hostname);
        request.CertificateExtensions.Add(san.Build());
        return (key.ExportPkcs8PrivateKey(), request.CreateSigningRequest());
    }

    /// <summary>PEM zincirinin ilki yaprak, kalanlar ara sertifikalardır; yaprak anahtarla eşleşmelidir.</summary>
    public static bool TryBuild(string chainPem, byte[] key, out X509Certificate2? cert, out X509Certificate2Collection chain, out string error)
    {
        cert = null;
        chain = new X509Certificate2Collection();
        error = string.Empty;
        try
        {
            var all = new X509Certificate2Collection();
            all.ImportFromPem(chainPem);
            if (all.Count == 0)
            {
                error = "Sertifika zinciri boş.";
                return false;
            }
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(key, out _);
            using var withKey = all[0].CopyWithPrivateKey(ecdsa);
            // PFX üzerinden yeniden yüklenir; böylece anahtar SslStream ile her platformda kullanılabilir.
            cert = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
            for (var i = 1; i < all.Count; i++)
                chain.Add(all[i]);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            error = "Sertifika zinciri veya anahtar okunamadı: " + ex.Message;
            return false;
        }
    }
}
