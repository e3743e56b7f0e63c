namespace Pellenex.Api.LanCert;

/// <summary>
/// CheckIntervalHours below 1 is raised to 1 hour by the manager.
/// </summary>
public sealed class LanCertOptions
{
    public const string SectionName = "LanCert";

    /// <summary>Özellik anahtarı.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Geliştirme: lisans sunucusuna düz <c>http://</c> ile bağlanmaya izin verir. Varsayılan kapalı.
    /// </summary>
    public bool AllowInsecureServer { get; set; }

    /// <summary>Geliştirme: lisans anahtarı geçersiz kılma.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>Geliştirme: makine kimliği geçersiz kılma.</summary>
    public string? MachineId { get; set; }

    /// <summary>Birden çok uygun arayüz varsa tercih edilen LAN IP.</summary>
    public string? PreferredLanIp { get; set; }

    /// <summary>IP ile eşleştirmeyi tercih et.</summary>
    public bool PreferIpPairing { get; set; }

    public string LicenseServerUrl { get; set; } = "https://vendor.example";

    /// <summary>Sunucu katalogundaki ürün kodu.</summary>
    public string Product { get; set; } = "pellenex";

    /// <summary>IP denetim aralığı (dakika)</summary>
    public int IpPollMinutes { get; set; } = 5;

    /// <summary>Sertifika denetim aralığı (saat); yenileme zamanı sertifika geçerlilik süresinden hesaplanır</summary>
    public int CheckIntervalHours { get; set; } = 6;
}
