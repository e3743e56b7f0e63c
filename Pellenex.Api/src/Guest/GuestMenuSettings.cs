using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellenex.Api.Guest;

/// <summary>Misafir menüsü açık/kapalı seçiminin kalıcı deposu; null = dosyada belirtilmemiş.</summary>
public interface IGuestMenuSettingsStore
{
    bool? ReadEnabled();
    void WriteEnabled(bool enabled);
}

/// <summary>
/// Seçimi <c>{"GuestMenu":{"Enabled":…}}</c> biçiminde bir JSON dosyasında tutar (varsayılan
/// CommonApplicationData/Pellenex/guest-menu.json, <c>GuestMenu:SettingsFile</c> ile değişir); dosya açılışta
/// yapılandırmaya eklenince seçim yeniden başlatmadan sonra geçerli olur.
/// </summary>
public sealed class GuestMenuSettingsStore(IConfiguration configuration) : IGuestMenuSettingsStore
{
    public static string ResolvePath(IConfiguration configuration) =>
        configuration["GuestMenu:SettingsFile"] is { Length: > 0 } path
            ? Path.GetFullPath(path)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "guest-menu.json");

    public bool? ReadEnabled()
    {
        var path = ResolvePath(configuration);
        try
        {
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path))?["GuestMenu"]?["Enabled"] is JsonValue value
                && value.TryGetValue(out bool enabled) ? enabled : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void WriteEnabled(bool enabled)
    {
        var path = ResolvePath(configuration);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new { GuestMenu = new { Enabled = enabled } }));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>Misafir portu için gelen bağlantı kuralını açar ya da kaldırır; başarı true.</summary>
public interface IGuestMenuFirewall
{
    Task<bool> SetAsync(bool enabled, int port, CancellationToken ct);
}

/// <summary>Windows Güvenlik Duvarı kuralı (<c>netsh advfirewall</c>); başka işletim sisteminde false döner.</summary>
public sealed class NetshGuestMenuFirewall(ILogger<NetshGuestMenuFirewall> logger) : IGuestMenuFirewall
{
    public const string RuleName = "Pellenex Misafir Menüsü";

    public async Task<bool> SetAsync(bool enabled, int port, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogWarning("Güvenlik duvarı kuralı yalnız Windows'ta yönetilir; port {Port} elle açılmalı.", port);
            return false;
        }
        // Önce eski kural silinir (yoksa netsh hata kodu döner; yok sayılır).
        await NetshAsync(ct, "advfirewall", "firewall", "delete", "rule", "name=" + RuleName).ConfigureAwait(false);
        return !enabled || await NetshAsync(ct, "advfirewall", "firewall", "add", "rule", "name=" + RuleName,
            "dir=in", "action=allow", "protocol=TCP", "localport=" + port, "profile=private,domain").ConfigureAwait(false);
    }

    private async Task<bool> NetshAsync(CancellationToken ct, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi)!;
            await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "netsh {Command} çalıştırılamadı.", args[2]);
            return false;
        }
    }
}

/// <summary>Misafir menüsü aç/kapa isteklerinin oku-yaz-uygula adımlarını sıraya koyar.</summary>
public sealed class QrMenuToggleLock
{
    public SemaphoreSlim Semaphore { get; } = new(1, 1);
}
