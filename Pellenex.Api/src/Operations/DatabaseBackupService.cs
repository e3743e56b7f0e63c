/*
 * Creates PostgreSQL custom-format dump files by running pg_dump as a child process against the
 * tenant's local database. The two public methods only pick a file name and hand off to
 * CreateCoreAsync. That method checks that the tool exists, builds the arguments and password
 * environment, and waits under a timeout. It returns the dump's full path on success. Failures
 * delete any partial file and come back as Unprocessable results, but an
 * OperationCanceledException raised outside the wait is not caught by the outer handler.
 */
using System.Diagnostics;
using System.Globalization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Operations;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Pellenex.Api.Operations;

public sealed class DatabaseBackupService : IDatabaseBackupService
{
    private readonly IOptions<BackupOptions> _options;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;
    private readonly ILogger<DatabaseBackupService> _logger;

    public DatabaseBackupService(IOptions<BackupOptions> options, ITenantContext tenant,
        IClock clock, ILogger<DatabaseBackupService> logger)
    {
        _options = options;
        _tenant = tenant;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// The name carries the sanitized server version and a local timestamp.
    /// </summary>
    public Task<Result<string>> CreateAsync(CancellationToken ct = default) =>
        CreateCoreAsync($"pellenex-yedek-{SafeVersion()}-{Stamp()}.dump", ct);

    /// <summary>
    /// A safety backup's name has no version part, only the timestamp.
    /// </summary>
    public Task<Result<string>> CreateSafetyBackupAsync(CancellationToken ct = default) =>
        CreateCoreAsync($"pellenex-geri-yukleme-oncesi-{Stamp()}.dump", ct);

    /// <summary>
    /// The clock's UTC time is shown in server local time with invariant digits; the precision is
    /// one second, so two calls in the same second produce the same name.
    /// </summary>
    private string Stamp() => _clock.UtcNow.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dosya adına güvenli sürüm: dosya adında geçersiz karakterler '_' ile değiştirilir.
    /// </summary>
    private static string SafeVersion()
    {
        // Any character that is invalid in a file name becomes '_', so "1.2/3" would become
        // "1.2_3" on a platform where '/' is invalid.
        var invalid = Path.GetInvalidFileNameChars();
        return new string(MigrationLevelProbe.ServerVersion()
            .Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private async Task<Result<string>> CreateCoreAsync(string fileName, CancellationToken ct)
    {
        var opt = _options.Value;
        var pgDump = opt.ResolveTool("pg_dump");
        // A missing tool fails before any directory or file is created.
        if (!File.Exists(pgDump))
            return Result.Failure<string>(Error.Unprocessable(
                $"Yedek aracı (pg_dump) bulunamadı: {pgDump}. Sunucu kurulumu eksik olabilir."));

        var cs = new NpgsqlConnectionStringBuilder(_tenant.LocalConnectionString);
        var dir = opt.ResolveOutputDir();
        // Creating the directory does nothing if it already exists.
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, fileName);

        var psi = new ProcessStartInfo(pgDump)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each value as its own argument, so spaces in paths need no quoting;
        // --no-password stops pg_dump from prompting, and host and user fall back to localhost and
        // postgres.
        foreach (var a in new[] { "--no-password", "-Fc", "-h", cs.Host ?? "localhost",
                                  "-p", cs.Port.ToString(), "-U", cs.Username ?? "postgres",
                                  "-d", cs.Database ?? "", "-f", file })
            psi.ArgumentList.Add(a);
        // The password goes through the environment rather than the command line.
        psi.Environment["PGPASSWORD"] = cs.Password ?? "";

        try
        {
            using var proc = Process.Start(psi)!;
            // Reading stderr starts before the wait so a full pipe cannot stall the child.
            var stderr = proc.StandardError.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is never under 30 seconds; a TimeoutSeconds of 10 gives 30. The linked
            // source means caller cancellation also ends the wait.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(30, opt.TimeoutSeconds)));
            try
            {
                await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kill can throw if the process has already exited, so its errors are ignored
                // before the partial file is removed.
                try { proc.Kill(entireProcessTree: true); } catch { /* kapanmış olabilir */ }
                TryDelete(file);
                return Result.Failure<string>(
                    Error.Unprocessable("Yedek zaman aşımına uğradı."));
            }
            var err = (await stderr.ConfigureAwait(false)).Trim();

            // Success needs exit code 0 plus an existing, non-empty file.
            if (proc.ExitCode != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
            {
                TryDelete(file);
                _logger.LogError("pg_dump başarısız (çıkış {Code}): {Err}", proc.ExitCode, err);
                return Result.Failure<string>(Error.Unprocessable(
                    "Yedek alınamadı: " + Tail(err)));
            }

            _logger.LogInformation("Veritabanı yedeği alındı: {File} ({Bytes} bayt)", file, new FileInfo(file).Length);
            return Result.Success(file);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryDelete(file);
            _logger.LogError(ex, "Veritabanı yedeği alınırken hata.");
            return Result.Failure<string>(Error.Unprocessable("Yedek alınamadı: " + ex.Message));
        }
    }

    /// <summary>
    /// Only the last 300 characters are kept; for a 1000-character stderr, that is characters 700
    /// to 999.
    /// </summary>
    private static string Tail(string s) => s.Length <= 300 ? s : s[^300..];

    /// <summary>
    /// Cleanup errors are swallowed so they never replace the failure being reported.
    /// </summary>
    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { /* yok say */ }
    }
}
