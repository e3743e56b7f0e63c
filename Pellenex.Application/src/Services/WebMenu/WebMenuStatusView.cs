using System.Text.Json;

namespace Pellenex.Application.Services.WebMenu

{
/// <summary>Web menünün yönetim ekranında gösterilen durumu: yayın adresleri, son yayın/deneme
/// zamanları, son hata, lisans durumu, görünüm seçenekleri ve misafir sipariş/çağrı bayrakları.</summary>
public sealed record WebMenuStatusView(
    bool Enabled, string Slug, bool ShowPrices, string BaseUrl,
    string PublicUrl, string EmbedUrl,
    string State, DateTime? LastPublishedAtUtc, DateTime? LastAttemptAtUtc,
    string? LastError, bool LicenseReady, string BusinessName,
    WebMenuAppearanceView? Appearance = null,
    IReadOnlyList<WebMenuDesignOption>? Designs = null,
    bool GuestOrders = false, bool GuestCalls = false);
}
