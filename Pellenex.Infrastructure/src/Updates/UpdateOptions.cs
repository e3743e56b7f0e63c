/*
 * Holds the settings for update checks, downloads, the night window and the update directory, with
 * the defaults shown used when nothing overrides them, plus two records that carry update status
 * data.
 */
namespace Pellenex.Infrastructure.Updates;

public sealed class UpdateOptions
{
    public const string SectionName = "Update";
    public bool Enabled { get; set; } = true;
    public bool AllowRemote { get; set; } = true;
    public string? Directory { get; set; }
    public int InitialDelayMinutes { get; set; } = 2;
    public int CheckIntervalHours { get; set; } = 6;
    /// <summary>Mutable dizini korumalı oluşturur; kapatmak yalnız geliştirme/restricted sandbox içindir.</summary>
    public bool HardenDirectory { get; set; } = true;
    /// <summary>Güncellemenin sessiz saatlerde başlayabilmesi için gece penceresi.</summary>
    public int NightStartHour { get; set; } = 3;
    public int NightEndHour { get; set; } = 5;
    public int DownloadInactivitySeconds { get; set; } = 60;
    public int DownloadMaxMinutes { get; set; } = 60;
}

/// <summary>
/// UpdateAvailableInfo carries the version, notes, date and size that UpdateManifest also has,
/// without the file name or hash.
/// </summary>
public sealed record UpdateAvailableInfo(string Version, IReadOnlyList<string> Notes, string Date, long Size);

public sealed record UpdatePendingInfo(string Source, string When, string Version);
