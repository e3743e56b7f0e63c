namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Misafir-QR "sipariş iste" özelliğinin operasyonel ayarları.
/// </summary>
public sealed class GuestOrderingOptions
{
    /// <summary>
    /// The configuration section these settings bind from. Enabled is false by default, so ordering
    /// stays off unless configured. Session limits are in minutes (180 total, 30 idle), pending
    /// requests expire after 20 minutes, and the expiry worker runs every 60 seconds.
    /// </summary>
    public const string SectionName = "GuestOrdering";

    /// <summary>Özelliğin ana anahtarı.</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>Oturum ömrü üst sınırı (dakika).</summary>
    public int SessionMaxMinutes { get; set; } = 180;

    /// <summary>Boşta kalma üst sınırı (dakika).</summary>
    public int SessionIdleMinutes { get; set; } = 30;

    /// <summary>Oturum başına en fazla bekleyen sipariş isteği.</summary>
    public int MaxPendingPerSession { get; set; } = 2;

    /// <summary>Sayım penceresi içinde en fazla istek.</summary>
    public int MaxRequestsPerWindow { get; set; } = 5;

    /// <summary>Sayım penceresi (dakika).</summary>
    public int WindowMinutes { get; set; } = 10;

    /// <summary>İstek başına en fazla satır.</summary>
    public int MaxLines { get; set; } = 15;

    /// <summary>Satır başına en fazla adet.</summary>
    public int MaxQuantity { get; set; } = 20;

    /// <summary>Misafir notu en fazla karakter.</summary>
    public int MaxNoteLength { get; set; } = 140;

    /// <summary>Bekleyen istek kaç dakika sonra süresi dolmuş sayılır.</summary>
    public int PendingExpiryMinutes { get; set; } = 20;

    /// <summary>Aynı masa ziyareti için en fazla oturum.</summary>
    public int MaxSessionsPerVisit { get; set; } = 8;

    /// <summary>Aynı masa ziyareti için en fazla bekleyen istek.</summary>
    public int MaxPendingPerVisit { get; set; } = 6;

    /// <summary>Süresi dolan bekleyen istekleri düşüren periyodik görev açık mı.</summary>
    public bool ExpiryWorkerEnabled { get; set; } = true;

    /// <summary>Periyodik görevin aralığı (saniye).</summary>
    public int ExpiryIntervalSeconds { get; set; } = 60;
}
