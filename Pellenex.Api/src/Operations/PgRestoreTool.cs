/*
 * Wraps pg_restore for three jobs: listing an archive's contents, writing the schemaversions table
 * data to stdout, and restoring into a target database. Every job goes through RunAsync, which
 * resolves the tool, starts it with both streams redirected and drained, and waits under a
 * timeout. Problems come back as PgToolResult codes rather than exceptions: -1 means the tool is
 * missing, -2 means a timeout, and other codes are pg_restore's own exit code. Only cancellation
 * by the caller is rethrown.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Pellenex.Api.Operations;

public sealed record PgToolResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// The negative codes from RunAsync are never Ok.
    /// </summary>
    public bool Ok => ExitCode == 0;
}

public sealed class PgRestoreTool : IPgRestoreTool
{
    /// <summary>--list ve şema satırı okuma için süre sınırı.</summary>
    private static readonly TimeSpan InspectTimeout = TimeSpan.FromMinutes(10);

    private readonly IOptions<BackupOptions> _options;
    private readonly ILogger<PgRestoreTool> _logger;

    public PgRestoreTool(IOptions<BackupOptions> options, ILogger<PgRestoreTool> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// No password is passed because listing only reads the file.
    /// </summary>
    public Task<PgToolResult> ListAsync(string backupFile, CancellationToken ct) =>
        RunAsync(new[] { "--list", backupFile }, null, InspectTimeout, ct);

    /// <summary>
    /// -a writes data only, -t limits the output to that table, and "-f -" sends it to stdout, so
    /// StdOut holds its SQL.
    /// </summary>
    public Task<PgToolResult> ReadSchemaVersionsAsync(string backupFile, CancellationToken ct) =>
        RunAsync(new[] { "-a", "-t", "schemaversions", "-f", "-", backupFile },
            null, InspectTimeout, ct);

    /// <summary>
    /// --single-transaction together with --exit-on-error makes the restore all-or-nothing. --clean
    /// --if-exists drops existing objects first without failing on absent ones. The timeout is
    /// never under 60 seconds.
    /// </summary>
    public Task<PgToolResult> RestoreAsync(string backupFile, string connectionString, CancellationToken ct)
    {
        var cs = new NpgsqlConnectionStringBuilder(connectionString);
        return RunAsync(new[]
        {
            "--no-password", "--single-transaction", "--exit-on-error", "--clean", "--if-exists", "--no-owner",
            "-h", cs.Host ?? "localhost", "-p", cs.Port.ToString(CultureInfo.InvariantCulture),
            "-U", cs.Username ?? "postgres", "-d", cs.Database ?? "", backupFile
        }, cs.Password ?? "", TimeSpan.FromSeconds(Math.Max(60, _options.Value.RestoreTimeoutSeconds)), ct);
    }

    private async Task<PgToolResult> RunAsync(string[] args, string? password, TimeSpan timeout,
        CancellationToken ct)
    {
        // Options are read on each call, so the tool path follows the current configuration.
        var tool = _options.Value.ResolveTool("pg_restore");
        if (!File.Exists(tool))
            return new PgToolResult(-1, "", $"Geri yükleme aracı (pg_restore) bulunamadı: {tool}. Sunucu kurulumu eksik olabilir.");

        var psi = new ProcessStartInfo(tool)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // A null password leaves the child's environment as inherited.
        if (password is not null) psi.Environment["PGPASSWORD"] = password;

        // StandardOutput/StandardError eş zamanlı okunur; aksi hâlde dolan boru süreci
        // kilitleyebilir (deadlock).
        using var proc = Process.Start(psi)!;
        // The reads are not tied to ct, so they finish when the child closes its streams.
        var stdout = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = proc.StandardError.ReadToEndAsync(CancellationToken.None);

        // Bekleme süre sınırlıdır: pg_restore takılırsa süreç ağacı durdurulur;
        // --single-transaction sayesinde yarım kalan geri yükleme uygulanmaz.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await proc.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* çıkmış olabilir */ }
            _logger.LogError("pg_restore zaman aşımı/iptal ({Timeout}); süreç durduruldu.", timeout);
            // A cancelled caller token means real cancellation; otherwise only the internal
            // timeout fired, which gives -2.
            if (ct.IsCancellationRequested) throw; // gerçek iptal yukarı yayılır
            return new PgToolResult(-2, "", "pg_restore zaman aşımına uğradı; işlem geri alındı.");
        }
        // ExitCode is read only after the wait has finished.
        var code = proc.ExitCode;
        // The drain tasks are awaited after exit, so the full output is returned.
        var o = await stdout.ConfigureAwait(false);
        var e = await stderr.ConfigureAwait(false);
        return new PgToolResult(code, o, e);
    }
}
