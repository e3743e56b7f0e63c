using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Pellenex.Api.Tls;
using Pellenex.Application.Abstractions;

namespace Pellenex.Api.LanCert;

/// <summary>Şubenin lisans anahtarını DPAPI ile sarılmış olarak bir dosyada tutar (varsayılan olarak CommonApplicationData altında).
/// <para>Yazma atomiktir (geçici dosya + taşıma), yarım kalmış dosya okunamaz; dosya ACL'i yalnız SYSTEM ve Administrators'a
/// izin verir; anahtar hiçbir log veya istisna mesajına yazılmaz.</para></summary>
public sealed class FileLicenseKeyStore : ILicenseKeyStore
{
    private static readonly byte[] DefaultEntropy = Encoding.UTF8.GetBytes("Pellenex.LicenseKey.v1|Raltetra");
    /// <summary>
    /// Save and Load must use the same entropy; a file written with different entropy fails to
    /// unprotect and Load returns null.
    /// </summary>
    private readonly byte[] Entropy;
    private readonly string _path;
    private readonly object _gate = new();

    public FileLicenseKeyStore(string? path = null, byte[]? entropy = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "license-key.dat");
        Entropy = entropy ?? DefaultEntropy;
    }

    /// <summary>SYSTEM ve Administrators dışındaki hiçbir principal'a erişim vermeyen dosya güvenliği — <c>AccessDenied</c> üzerine
    /// kurulmaz (izin bırakmamak, reddetmekten güçlüdür).</summary>
    public static FileSecurity BuildRestrictedSecurity()
    {
        var fileSecurity = new FileSecurity();
        // Inherited entries from the parent folder are dropped, so only the two rules added below
        // apply to the file.
        fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
        return fileSecurity;
    }

    public void Save(string key)
    {
        // DPAPI/ACL yalnız Windows'ta mevcut — sessizce düşmek yerine hemen hata verilir.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Lisans anahtarı deposu yalnız Windows'ta çalışır.");

        // The lock only serialises calls on this instance; the random temp name keeps separate
        // writers from sharing a file.
        lock (_gate)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp file sits next to the target, so the move below is a rename within the same
            // folder.
            var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The key is trimmed before encryption, and Load trims again.
                var protectedBytes = TlsCertificateProvider.Dpapi.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy);
                // The restricted ACL is applied at creation, so the file never exists with looser
                // rights; CreateNew fails rather than reuse an existing temp file.
                using (var fs = new FileInfo(tmp).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, BuildRestrictedSecurity()))
                {
                    fs.Write(protectedBytes, 0, protectedBytes.Length);
                    // Data is flushed to disk before the move, so the replaced file is never left
                    // holding partial bytes.
                    fs.Flush(flushToDisk: true);
                }
                File.Move(tmp, _path, overwrite: true);
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one rethrown.
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }

    public string? Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var clear = Encoding.UTF8.GetString(TlsCertificateProvider.Dpapi.Unprotect(File.ReadAllBytes(_path), Entropy)).Trim();
                // A stored key that is empty or only whitespace reads as no key.
                return clear.Length == 0 ? null : clear;
            }
            // Dosya okunamıyorsa ya da DPAPI ayrışamıyorsa (başka makinenin anahtarı ya da bozulmuş) sanki kayıtlı değilmiş gibi davranılır.
            catch (Exception ex) when (ex is IOException or CryptographicException or Win32Exception or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public void Delete()
    {
        lock (_gate)
        {
            // A missing file is not an error.
            try { File.Delete(_path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // silinemiyorsa yok say
        }
    }
}
