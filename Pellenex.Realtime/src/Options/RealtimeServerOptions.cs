namespace Pellenex.Realtime.Options;

/// <summary>
/// Realtime sunucu konfigürasyonu. appsettings.json'daki <c>Realtime</c>
/// bölümünden bağlanır.
/// Varsayılan: <c>0.0.0.0:5055</c> — ağdaki tüm kasalar + mutfak
/// ekranı için.
/// </summary>
public sealed class RealtimeServerOptions
{
    /// <summary>
    /// AddPellenexRealtimeServer binds this section name. If the appsettings key differs, every
    /// option keeps its default.
    /// </summary>
    public const string SectionName = "Realtime";

    /// <summary>
    /// Dinleme uç(lar)ı — virgülle birden çok URL olabilir
    /// (örn. <c>http://0.0.0.0:5055,http://[::]:5055</c>).
    /// </summary>
    public string ListenUrl { get; set; } = "http://0.0.0.0:5055";

    /// <summary>
    /// Hub rotası.
    /// </summary>
    public string HubPath { get; set; } = "/hub";

    /// <summary>
    /// API anahtarı. Varsayılan DEĞER yok; ortama özel olarak verilir.
    /// </summary>
    public string? ApiKey { get; set; }
}
