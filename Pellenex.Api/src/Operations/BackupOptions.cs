using Pellenex.Shared.Results;

namespace Pellenex.Api.Operations;

/// <summary>"Backup" bölümü: pg_dump/pg_restore konumu, yedek ve geri yükleme klasörleri, süre sınırları.</summary>
public sealed class BackupOptions
{
    public const string SectionName = "Backup";

    /// <summary>PostgreSQL araçlarının klasörü; boşsa PATH'te aranır.</summary>
    public string? ToolDirectory { get; set; }

    /// <summary>Yedek klasörü; boşsa CommonApplicationData/Pellenex/backups.</summary>
    public string? OutputDir { get; set; }

    /// <summary>Geri yükleme klasörü; boşsa CommonApplicationData/Pellenex/restore.</summary>
    public string? RestoreDir { get; set; }

    public int TimeoutSeconds { get; set; } = 600;
    public int RestoreTimeoutSeconds { get; set; } = 1800;
    public int MaxRestoreUploadMb { get; set; } = 2048;
    public int RestartDelaySeconds { get; set; } = 3;
    public string ServiceName { get; set; } = "PellenexApi";

    /// <summary>Aracın tam yolu (Windows'ta .exe eklenir); bulunamazsa aranan ilk yol döner.</summary>
    public string ResolveTool(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        if (!string.IsNullOrWhiteSpace(ToolDirectory))
            return Path.Combine(ToolDirectory, file);
        var candidates = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(dir => Path.Combine(dir, file));
        return candidates.FirstOrDefault(File.Exists) ?? Path.Combine(AppContext.BaseDirectory, file);
    }

    public string ResolveOutputDir() => Resolve(OutputDir, "backups");

    public string ResolveRestoreDir() => Resolve(RestoreDir, "restore");

    private static string Resolve(string? configured, string name) => !string.IsNullOrWhiteSpace(configured)
        ? Path.GetFullPath(configured)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", name);
}

/// <summary>Kiracı veritabanının pg_dump yedeği; sonuç dosya yoludur.</summary>
public interface IDatabaseBackupService
{
    Task<Result<string>> CreateAsync(CancellationToken ct = default);
    Task<Result<string>> CreateSafetyBackupAsync(CancellationToken ct = default);
}

/// <summary>pg_restore ile yedeği inceleme ve geri yükleme.</summary>
public interface IPgRestoreTool
{
    Task<PgToolResult> ListAsync(string backupFile, CancellationToken ct);
    Task<PgToolResult> ReadSchemaVersionsAsync(string backupFile, CancellationToken ct);
    Task<PgToolResult> RestoreAsync(string backupFile, string connectionString, CancellationToken ct);
}

/// <summary>Hizmetin yeniden başlatılmasını planlar; planlanamazsa false.</summary>
public interface IServiceRestarter
{
    bool TryScheduleRestart();
}
