/*
 * Restarts the API as a Windows service by making the process exit with a failure code that the
 * service's recovery actions answer. TryScheduleRestart returns false and does nothing when not on
 * Windows or not running as a service. Otherwise it starts a background task and returns true at
 * once. That task waits a clamped delay, runs the sc.exe failure and failureflag commands, then
 * exits the process in finally whether or not they worked. Sc runs one sc.exe command, waits up to
 * ten seconds, and only logs failures.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Operations;

/// <summary>
/// Windows hizmeti yeniden başlatıcı: yanıt istemciye ulaşabilsin diye kısa bir gecikmeden sonra <c>sc failure</c> ile hizmetin
/// otomatik yeniden başlatma eylemlerini yapılandırır, ardından hizmet denetleyicisinin yeniden başlatması için hata çıkış koduyla çıkar
/// — süreci kendisi yeniden başlatmaz.
/// </summary>
public sealed class WindowsServiceRestarter : IServiceRestarter
{
    /// <summary>
    /// Hizmet denetleyicisinin hata sayıp yeniden başlattığı çıkış kodu.
    /// </summary>
    public const int RestartExitCode = 1;

    private IOptions<BackupOptions> _options;
    private ILogger<WindowsServiceRestarter> _logger;

    public WindowsServiceRestarter(IOptions<BackupOptions> options, ILogger<WindowsServiceRestarter> logger)
    {
        _options = options;
        _logger = logger;
    }

    public bool TryScheduleRestart()
    {
        if (!OperatingSystem.IsWindows() || !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
        {
            _logger.LogWarning("API Windows servisi olarak çalışmıyor; geri yüklemenin uygulanması için API'yi elle yeniden başlatın.");
            return false;
        }

        BackupOptions opt = _options.Value;
        // The setting is limited to 1 to 60 seconds; for example, 0 becomes 1 second and 120
        // becomes 60 seconds.
        TimeSpan delay = TimeSpan.FromSeconds(Math.Clamp(opt.RestartDelaySeconds, 1, 60));
        // The task is fire-and-forget, so true is returned while the delay is still running.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                EnsureRecoveryActions(opt.ServiceName);
                _logger.LogWarning("Servis yeniden başlatılıyor (çıkış kodu {Code}).", RestartExitCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Yeniden başlatma hazırlığında hata; yine de çıkılıyor.");
            }
            finally
            {
                // Exiting in finally means the process ends even when configuring the recovery
                // actions throws.
                Environment.Exit(RestartExitCode);
            }
        });
        return true;
    }

    /// <summary>
    /// Hizmetin hata eylemlerini, hatalı çıkıştan sonra yeniden başlatılacak şekilde ayarlar.
    /// </summary>
    private void EnsureRecoveryActions(string serviceName)
    {
        // Sets reset of the failure count to 86400 seconds and restart actions after 5, 10 and 30
        // seconds, given in milliseconds.
        Sc("failure", serviceName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000");
        // The flag makes the recovery actions apply when the service stops with an error exit
        // code, not only when it crashes.
        Sc("failureflag", serviceName, "1");
    }

    private void Sc(params string[] args)
    {
        try
        {
            // Each argument is added separately to ArgumentList, so no quoting is needed.
            var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(psi)!;
            // Output is read to the end before waiting, so sc.exe cannot block on a full output
            // pipe.
            process.StandardOutput.ReadToEnd();
            // A timeout or a nonzero exit code only logs a warning; -1 is logged when the process
            // has not exited.
            if (!process.WaitForExit(10_000) || process.ExitCode != 0)
            {
                _logger.LogWarning("sc.exe {Command} başarısız (çıkış {Code}).", args[0], process.HasExited ? process.ExitCode : -1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "sc.exe {Command} çalıştırılamadı.", args[0]);
        }
    }
}
