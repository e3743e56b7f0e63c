/*
 * Starts an installer executable as a hidden child process, with its own folder as the working
 * directory.
 */
using System.Diagnostics;
using System.IO;

namespace Pellenex.Infrastructure.Updates;

/// <summary>
/// Kurulum EXE'sini pencere açmadan, kendi klasöründe çalıştırır.
/// </summary>
public sealed class ProcessUpdateLauncher : IUpdateLauncher
{
    public void Launch(string exePath, string arguments)
    {
        // CreateNoWindow only takes effect because UseShellExecute is false.
        var psi = new ProcessStartInfo(exePath, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exePath)
        };
        // Disposing the Process frees only its handle, so the installer keeps running on its own.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Kurulum süreci başlatılamadı.");
    }
}
