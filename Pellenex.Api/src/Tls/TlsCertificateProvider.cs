using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Tls;

/// <summary>
/// HTTPS için kendinden imzalı yedek sertifika: dosyadan okunur, yoksa ya da süresi yaklaşmışsa yeniden üretilir
/// (Windows'ta dosya DPAPI ile sarılır). Dosya yazılamazsa sertifika bellekte kalır.
/// </summary>
public sealed class TlsCertificateProvider(IOptions<TlsOptions> options, ILogger<TlsCertificateProvider> logger)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pellenex.Tls.v1|Raltetra");

    /// <summary>Cihazların deneyeceği adresler: LAN IP'leri, sonra makine adı.</summary>
    public IReadOnlyList<string> Hosts { get; } =
        [.. LanAddressRanking.Order(LanAddressRanking.SystemCandidates()).Select(a => a.ToString()), Environment.MachineName];

    public X509Certificate2 LoadOrCreate()
    {
        var path = options.Value.ResolveCertificatePath();
        try
        {
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                var stored = X509CertificateLoader.LoadPkcs12(OperatingSystem.IsWindows() ? Dpapi.Unprotect(bytes, Entropy) : bytes, null);
                // Süresinin bitmesine 30 günden az kalan sertifika yenilenir.
                if (stored.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30))
                    return stored;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            logger.LogWarning(ex, "TLS sertifikası okunamadı; yeniden üretilecek.");
        }

        var pfx = CreateSelfSigned();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, OperatingSystem.IsWindows() ? Dpapi.Protect(pfx, Entropy) : pfx);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("TLS sertifikası kaydedilemedi ({Path}); bellekteki sertifika kullanılıyor: {Message}", path, ex.Message);
        }
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    private byte[] CreateSelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Pellenex " + Environment.MachineName, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        foreach (var host in Hosts)
        {
            if (System.Net.IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(host);
        }
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var cert = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>Windows DPAPI (yerel makine kapsamı); başka işletim sisteminde <see cref="PlatformNotSupportedException"/>.</summary>
    public static class Dpapi
    {
        public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);

        public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        private static byte[] Run(byte[] data, byte[] entropy, bool protect)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("DPAPI yalnız Windows'ta çalışır.");
            var hData = GCHandle.Alloc(data, GCHandleType.Pinned);
            var hEntropy = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            try
            {
                var input = new Blob { Size = data.Length, Data = hData.AddrOfPinnedObject() };
                var salt = new Blob { Size = entropy.Length, Data = hEntropy.AddrOfPinnedObject() };
                // CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE
                const int flags = 0x1 | 0x4;
                var ok = protect
                    ? CryptProtectData(ref input, null, ref salt, IntPtr.Zero, IntPtr.Zero, flags, out var output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref salt, IntPtr.Zero, IntPtr.Zero, flags, out output);
                if (!ok)
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                try
                {
                    var result = new byte[output.Size];
                    Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                }
                finally
                {
                    LocalFree(output.Data);
                }
            }
            finally
            {
                hData.Free();
                hEntropy.Free();
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Blob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob data, string? description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob data, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);
    }
}
