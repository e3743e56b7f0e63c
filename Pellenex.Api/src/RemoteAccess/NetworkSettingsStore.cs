namespace Pellenex.Api.RemoteAccess;

using System.Text.Json;
using Pellenex.Infrastructure.Updates;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Kalıcı ağ ayarları dosyası (varsayılan %ProgramData%\Pellenex\network-settings.json). Yalnız lan.raltetra (LanCert) ve
/// internetten erişim (RemoteAccess) buradan okunup Configuration'a bellek içi kaynak olarak eklenir; güncellemeler bu
/// dosyaya dokunmaz, seçim kalıcıdır. Yol <see cref="SettingsFileKey"/> ile değiştirilebilir; sahibi güvenilmeyen dosya
/// yok sayılır.
/// </summary>
public sealed class NetworkSettingsStore : INetworkSettingsStore
{
    /// <summary>
    /// ResolvePath reads this key on every Read and Write, so the path is never cached by the
    /// store.
    /// </summary>
    public const string SettingsFileKey = "Network:SettingsFile";

    private readonly IConfiguration _configuration;
    private readonly Func<string, bool> _isOwnerTrusted;
    private readonly ILogger<NetworkSettingsStore>? _logger;

    public NetworkSettingsStore(
        IConfiguration configuration,
        Func<string, bool>? isOwnerTrusted = null,
        ILogger<NetworkSettingsStore>? logger = null)
    {
        _configuration = configuration;
        // By default this uses the same owner check as the static startup read.
        _isOwnerTrusted = isOwnerTrusted ?? UpdateDirectorySecurity.IsOwnerTrusted;
        _logger = logger;
    }

    /// <summary>
    /// Kalıcı yol: Configuration'daki <c>Network:SettingsFile</c>, yoksa %ProgramData%\Pellenex\network-settings.json.
    /// </summary>
    public static string ResolvePath(IConfiguration configuration)
    {
        var explicitPath = configuration[SettingsFileKey];
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // A relative path resolves against the process working directory.
            return Path.GetFullPath(explicitPath);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pellenex",
            "network-settings.json");
    }

    /// <summary>
    /// Dosyanın ham metnini çözümler (saf biçim denetimi). Anahtar yok ya da null = belirtilmemiş
    /// ({"lanCertEnabled": true} → yalnız LAN). Yanlış biçim → problem.
    /// </summary>
    public static bool TryParse(string json, out NetworkSettings settings, out string? problem)
    {
        // The outputs are set first, so every false return leaves Empty behind.
        settings = NetworkSettings.Empty;
        problem = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                problem = "kök öğe bir nesne değil";
                return false;
            }

            // If either key is invalid, the whole file is rejected and no partial settings are
            // returned. Example: {"remoteAccessEnabled": false} gives (null, false).
            if (!TryBool(doc.RootElement, "lanCertEnabled", out var lan) ||
                !TryBool(doc.RootElement, "remoteAccessEnabled", out var remote))
            {
                problem = "lanCertEnabled/remoteAccessEnabled true/false olmalı";
                return false;
            }

            settings = new NetworkSettings(lan, remote);
            return true;
        }
        catch (JsonException ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    private static bool TryBool(JsonElement root, string name, out bool? value)
    {
        value = null;
        // A missing key and a JSON null both mean unspecified, so "{}" parses to Empty.
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Yalnız gerçek JSON boolean kabul edilir; tırnaklı değerler dahil diğer her tip reddedilir.
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = element.GetBoolean();
        return true;
    }

    /// <summary>
    /// Dosyayı okur: dosya yoksa boş ayarla başarılı; sahibi güvenilmez, okunamaz ya da geçersizse
    /// boş ayar + problem.
    /// </summary>
    public static bool TryReadStartupValue(
        string path,
        out NetworkSettings settings,
        out string? problem,
        Func<string, bool>? isOwnerTrusted = null)
    {
        settings = NetworkSettings.Empty;
        problem = null;
        try
        {
            // A missing file is not an error. It yields Empty with no problem, so Read logs
            // nothing.
            if (!File.Exists(path))
            {
                return true;
            }

            // Ownership is checked before the content is read, so a file from an untrusted owner
            // is never parsed.
            if (!(isOwnerTrusted ?? UpdateDirectorySecurity.IsOwnerTrusted)(path))
            {
                problem = "dosya sahibi SYSTEM/Administrators değil";
                return false;
            }

            // I/O and access errors from reading are caught below, while malformed JSON is handled
            // inside TryParse.
            return TryParse(File.ReadAllText(path), out settings, out problem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Dosyada belirtilen değerleri <c>LanCert:Enabled</c> / <c>RemoteAccess:Enabled</c> olarak bellek içi kaynak
    /// şeklinde ekler; dosya okunamazsa hiçbir şey eklenmez.
    /// </summary>
    public static void AddToConfiguration(
        IConfigurationBuilder builder,
        string path,
        out string? problem,
        Func<string, bool>? isOwnerTrusted = null)
    {
        // When the read fails, nothing is added, so earlier configuration sources keep supplying
        // these keys.
        if (!TryReadStartupValue(path, out var settings, out problem, isOwnerTrusted))
        {
            return;
        }

        var values = new Dictionary<string, string?>();
        if (settings.LanCertEnabled is { } lan)
        {
            // Values are written as "true"/"false" strings because in-memory configuration values
            // are strings.
            values["LanCert:Enabled"] = lan ? "true" : "false";
        }

        if (settings.RemoteAccessEnabled is { } remote)
        {
            values["RemoteAccess:Enabled"] = remote ? "true" : "false";
        }

        if (values.Count > 0)
        {
            // Sources added later override earlier ones, so the file values win over anything
            // registered before this call.
            builder.AddInMemoryCollection(values);
        }
    }

    public NetworkSettings Read()
    {
        var path = ResolvePath(_configuration);
        if (TryReadStartupValue(path, out var settings, out var problem, _isOwnerTrusted))
        {
            return settings;
        }

        // Geçersiz ya da güvenilmez dosya sessizce yok sayılmasın.
        _logger?.LogWarning("Ağ ayarları dosyası yok sayıldı ({File}): {Problem}", path, problem);
        // Callers get Empty instead of an exception, so every field falls back to the startup
        // state.
        return NetworkSettings.Empty;
    }

    /// <summary>
    /// Geçici dosyaya yazıp <b>File.Replace</b> (hedef yoksa <b>File.Move</b>) ile değiştirir; yedek dosya tutulmaz.
    /// Geçici dosya artığı her durumda silinmeye çalışılır.
    /// </summary>
    public void Write(bool lanCertEnabled, bool remoteAccessEnabled)
    {
        var path = ResolvePath(_configuration);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);

        // The temp file sits in the target directory so Replace and Move stay on one volume. The
        // GUID keeps concurrent temp names distinct.
        var tempPath = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Both keys are always written, so a file produced here never reads back as
            // unspecified.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new { lanCertEnabled, remoteAccessEnabled }));
            if (File.Exists(path))
            {
                // The target is swapped whole instead of being rewritten in place.
                File.Replace(tempPath, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // After a successful Replace or Move the temp file is already gone. Cleanup errors are
            // swallowed so the original exception propagates.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }
}
