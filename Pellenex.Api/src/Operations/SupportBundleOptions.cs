namespace Pellenex.Api.Operations;

/// <summary>
/// Destek paketinin ("Destek paketi oluştur") ayarları.
/// appsettings'te `Support` altında okunur; hepsi isteğe bağlı — boşsa makine geneli
/// ProgramData altındaki standart kökten okunur.
/// </summary>
public sealed class SupportBundleOptions
{
    public const string SectionName = "Support";

    /// <summary>Günlük klasörü; boşsa DataRoot altındaki "logs".</summary>
    public string? LogDirectory { get; set; }

    /// <summary>Yedek klasörü; boşsa DataRoot altındaki "backups".</summary>
    public string? BackupDirectory { get; set; }

    /// <summary>Ayar klasörü.</summary>
    public string? SettingsDirectory { get; set; }

    /// <summary>
    /// Pakete alınan son günlük satırı sayısı; 1..100000 dışındaki değerlerde 2000 kullanılır.
    /// </summary>
    public int LogLines { get; set; } = 2000;

    /// <summary>Makine geneli veri kökü (ProgramData altında).</summary>
    public static string DataRoot =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pellenex");

    /// <summary>
    /// A whitespace-only LogDirectory counts as unset and resolves to the "logs" folder under
    /// DataRoot.
    /// </summary>
    public string ResolvedLogDirectory =>
        !string.IsNullOrWhiteSpace(LogDirectory)
            ? LogDirectory
            : Path.Combine(DataRoot, "logs");

    /// <summary>
    /// Same rule as the log folder: blank falls back to the "backups" folder under DataRoot.
    /// </summary>
    public string ResolvedBackupDirectory =>
        !string.IsNullOrWhiteSpace(BackupDirectory)
            ? BackupDirectory
            : Path.Combine(DataRoot, "backups");

    /// <summary>
    /// Zero, negative values and anything above 100000 fall back to 2000; 100000 itself is kept.
    /// </summary>
    public int ResolvedLogLines => LogLines is > 0 and <= 100000 ? LogLines : 2000;
}
