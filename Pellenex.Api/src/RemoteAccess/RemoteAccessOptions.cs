namespace Pellenex.Api.RemoteAccess;

/// <summary>İnternetten erişim (cloudflared tüneli) seçenekleri.</summary>
public sealed class RemoteAccessOptions
{
    /// <summary>
    /// Configuration section for these options. Backoff values are clamped in
    /// RemoteAccessBackoff.Next: a minimum below 1 second becomes 1, and a maximum below the
    /// minimum is raised to it. With the defaults, pairing is capped at 20 attempts per 10 minutes.
    /// </summary>
    public const string SectionName = "RemoteAccess";

    /// <summary>İnternetten erişim anahtarı.</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// cloudflared.exe yolu. Boşsa uygulama dizinindeki <c>cloudflared\cloudflared.exe</c> kullanılır;
    /// ortam değişkenleri genişletilir.
    /// </summary>
    public string? CloudflaredPath { get; set; }

    /// <summary>cloudflared.exe'nin tam yolunu çözer.</summary>
    public string ResolveCloudflaredPath() =>
        !string.IsNullOrWhiteSpace(CloudflaredPath)
            ? Path.GetFullPath(Environment.ExpandEnvironmentVariables(CloudflaredPath.Trim()))
            : Path.Combine(AppContext.BaseDirectory, "cloudflared", "cloudflared.exe");

    /// <summary>Tünelin yönlendirdiği yerel Api portu.</summary>
    public int ListenPort { get; set; } = 5057;

    /// <summary>Yeniden başlatma backoff'unun alt sınırı (saniye).</summary>
    public int MinBackoffSeconds { get; set; } = 5;

    /// <summary>Yeniden başlatma backoff'unun üst sınırı (saniye).</summary>
    public int MaxBackoffSeconds { get; set; } = 300;

    /// <summary>Sağlıklı çalışma eşiği (saniye).</summary>
    public int HealthyRunSeconds { get; set; } = 60;

    /// <summary>Eşleştirme denemeleri için ortak (global) sınırın izin sayısı.</summary>
    public int PairGlobalPermitLimit { get; set; } = 20;

    /// <summary>Ortak eşleştirme sınırının penceresi (dakika).</summary>
    public int PairGlobalWindowMinutes { get; set; } = 10;
}
