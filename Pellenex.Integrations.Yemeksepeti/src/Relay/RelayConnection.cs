namespace Pellenex.Integrations.Yemeksepeti.Relay;

/// <summary>Kabuğun relay'e bağlanma bilgisi — ayarlar ekranından girilir.</summary>
/// <param name="BaseUrl">Relay adresi, ör. https://relay.example.</param>
/// <param name="Key">Mağaza relay anahtarı.</param>
/// <param name="TimeoutSeconds">Tek istek zaman aşımı (varsayılan 15 sn).</param>
public sealed record RelayConnection(string BaseUrl, string Key, int TimeoutSeconds)
{
    /// <summary>Anahtar metne yazılmaz.</summary>
    public override string ToString() => "RelayConnection(" + BaseUrl + ", ***)";
}
