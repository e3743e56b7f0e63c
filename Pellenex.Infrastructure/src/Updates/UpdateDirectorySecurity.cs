/*
 * Creates and cleans up update directories. On Windows with hardening on, it gives them an owner
 * and an access list that allow only SYSTEM and Administrators. EnsureSecure and
 * CreateRunDirectory build directories through CreateProtected and BuildSecurity, then check the
 * result with IsTrustedDirectory, which needs a non-link directory owned by one of the two SIDs.
 * Anything found untrusted is removed through DeleteWithoutFollowingLinks, which deletes link
 * entries themselves instead of descending into their targets. Without hardening or off Windows,
 * both creators fall back to a plain Directory.CreateDirectory.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pellenex.Infrastructure.Updates;

public static class UpdateDirectorySecurity
{
    /// <summary>
    /// SIDs for LocalSystem and BUILTIN\Administrators; IsTrusted compares owner SID strings
    /// against them with exact ordinal equality.
    /// </summary>
    public const string SystemSid = "S-1-5-18";
    public const string AdminsSid = "S-1-5-32-544";

    /// <summary>
    /// A reparse point is never trusted, whatever its owner; a null owner SID matches neither
    /// constant and so returns false.
    /// </summary>
    public static bool IsTrusted(bool isReparsePoint, string ownerSid) =>
        !isReparsePoint && (ownerSid == SystemSid || ownerSid == AdminsSid);

    /// <summary>Mevcut güvenilir dizini korur; yoksa korumalı değiştirir.</summary>
    public static string EnsureSecure(string path, bool harden)
    {
        // Hardening is skipped when the option is off or the OS is not Windows, and an existing
        // directory is then reused without any ownership check.
        if (!harden || !OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return path;
        }
        // EnsureWindows either leaves a trusted directory at path or throws IOException, so this
        // return is reached only on success.
        EnsureWindows(path);
        return path;
    }

    /// <summary>İndirme/staging çalışması için yeni, bu çalışmaya özel bir kök oluşturur.</summary>
    public static string CreateRunDirectory(string parent, bool harden)
    {
        // The "N" format gives 32 hex digits without hyphens, so each call names a fresh folder;
        // the run- prefix is what CleanupRunDirectories matches later.
        var path = Path.Combine(parent, "run-" + Guid.NewGuid().ToString("N"));
        if (!harden || !OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return path;
        }
        // Prefix'e rastlayan eski bir sahte girdi saldırganın hazırlayabildiği dizinleri
        // otomatik silme yoluna sokuyordu; burada rastgele çalışma yalnız yeni oluşturulur.
        if (Directory.Exists(path))
        {
            throw new IOException("run dizini zaten var");
        }
        CreateProtected(path);
        // The new directory must be owned by SYSTEM or Administrators; if the owner is anything
        // else, for example after CreateProtected fell back to creating without an owner, it is
        // removed and the call fails.
        if (!IsTrustedDirectory(path))
        {
            TryDeleteTree(path);
            throw new IOException("run dizini güvenilir değil");
        }
        return path;
    }

    /// <summary>
    /// Best-effort removal of every run-* directory directly under parent, on any OS; each goes
    /// through TryDeleteTree so one failure does not stop the rest, and enumeration errors are
    /// swallowed as well.
    /// </summary>
    public static void CleanupRunDirectories(string parent)
    {
        try
        {
            if (!Directory.Exists(parent))
            {
                return;
            }
            foreach (var run in Directory.EnumerateDirectories(parent, "run-*"))
            {
                TryDeleteTree(run);
            }
        }
        catch { }
    }

    /// <summary>
    /// Mutable bir ağacı silerken reparse point'ları SİLMEZ, dışına da UZANMAZ.
    /// Dışarıdaki bir klasöre sembolik bağ kurup "temizle" yazmak Kurulum haklarıyla
    /// o klasörü yok edebiliyordu.
    /// </summary>
    public static void DeleteWithoutFollowingLinks(string path)
    {
        var dir = new DirectoryInfo(path);
        // A path that is not a directory may be a file or nothing: a file is deleted and a missing
        // path is a no-op.
        if (!dir.Exists)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }
        // A link at the top is removed as an entry with recursive false, so the contents of its
        // target are left untouched.
        if (IsLink(dir))
        {
            dir.Delete(false);
            return;
        }
        // Links are deleted as entries, real subdirectories recurse, and files lose ReadOnly first
        // because deleting a read-only file fails on Windows.
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            if (IsLink(entry))
            {
                if (entry is DirectoryInfo linkDir)
                {
                    linkDir.Delete(false);
                }
                else
                {
                    entry.Delete();
                }
                continue;
            }
            if (entry is DirectoryInfo childDir)
            {
                DeleteWithoutFollowingLinks(childDir.FullName);
            }
            else
            {
                if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    entry.Attributes = FileAttributes.Normal;
                }
                entry.Delete();
            }
        }
        // Every child has been removed or an exception has propagated, so a non-recursive delete
        // is enough here.
        dir.Delete(false);
    }

    /// <summary>
    /// Öğe bağ değilse ve sahibi SYSTEM, Administrators ya da bir hizmet SID'iyse güvenilirdir.
    /// </summary>
    public static bool IsOwnerTrusted(string path)
    {
        // Off Windows there is no ownership check and every path counts as trusted.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        return OwnerTrustedWindows(path);
    }

    /// <summary>
    /// Unlike IsTrustedDirectory, this accepts files as well as directories and also trusts owners
    /// whose SID starts with S-1-5-80-; a missing path or any error reading the owner gives false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool OwnerTrustedWindows(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }
            var ownerSid = info is DirectoryInfo dir
                ? dir.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier
                : ((FileInfo)info).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return IsTrusted(IsLink(info), ownerSid?.Value)
                || (!IsLink(info) && ownerSid?.Value is string ownerText && ownerText.StartsWith("S-1-5-80-", StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLink(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Errors are swallowed, so callers go on even when part of the tree remains.
    /// </summary>
    private static void TryDeleteTree(string path)
    {
        try
        {
            DeleteWithoutFollowingLinks(path);
        }
        catch { }
    }

    [SupportedOSPlatform("windows")]
    private static void EnsureWindows(string path)
    {
        // Only the final directory gets protected security; the parent chain is created with
        // default permissions.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        // Up to three rounds of remove-untrusted, create and check; if the directory is still
        // untrusted after the third round, IOException is thrown.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // An existing file at path also fails IsTrustedDirectory, so it is deleted before a
            // directory is created in its place.
            if ((Directory.Exists(path) || File.Exists(path)) && !IsTrustedDirectory(path))
            {
                // Güvenilir olmayan mevcut öğe bağlar izlenmeden silinir.
                DeleteWithoutFollowingLinks(path);
            }
            CreateProtected(path);
            if (IsTrustedDirectory(path))
            {
                // Sahibi güvenilir olan dizinin ACL'i yeniden korumalı hâle getirilir.
                new DirectoryInfo(path).SetAccessControl(BuildSecurity(false));
                return;
            }
        }
        throw new IOException("Güncelleme klasörü güvenli hâle getirilemedi.");
    }

    [SupportedOSPlatform("windows")]
    private static bool IsTrustedDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (!info.Exists)
            {
                return false;
            }
            var ownerSid = info.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return IsTrusted(IsLink(info), ownerSid?.Value);
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void CreateProtected(string path)
    {
        // First tries to set SYSTEM as the owner at creation; the fallback keeps the same access
        // rules with the default owner and leaves the ownership verdict to IsTrustedDirectory.
        var info = new DirectoryInfo(path);
        try
        {
            info.Create(BuildSecurity(true));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException)
        {
            // Sahip atanamazsa yalnız ACL ile oluşturulur.
            info.Create(BuildSecurity(false));
        }
    }

    [SupportedOSPlatform("windows")]
    private static DirectorySecurity BuildSecurity(bool withOwner)
    {
        var security = new DirectorySecurity();
        if (withOwner)
        {
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        }
        // Turning protection on with preserve set to false drops inherited rules, so the only
        // entries are the two added below.
        security.SetAccessRuleProtection(true, false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        // SYSTEM and Administrators each get FullControl, inherited by subfolders and files; no
        // other account gets an allow rule in this descriptor.
        foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sidType, null), FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        return security;
    }
}
