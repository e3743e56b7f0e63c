namespace Pellenex.Integrations.Yemeksepeti.Relay;

/// <summary>Tek bir relay çağrısının sonucu. Çağıran hem teknik durumu
/// (geçici mi, kalıcı mı) hem gövdeyi görür.</summary>
/// <param name="Ok">Çağrı başarılı mı.</param>
/// <param name="StatusCode">HTTP durumu; ağ hatasında 0.</param>
/// <param name="Value">Başarı gövdesindeki veri.</param>
/// <param name="Error">Hata mesajı.</param>
public sealed record RelayResult<T>(bool Ok, int StatusCode, T? Value, string? Error)
{
    /// <summary>Tekrar denenebilir mi? 408/429/5xx/ağ hatası = geçici;
    /// diğerleri kalıcı.</summary>
    public bool IsTransient =>
        !Ok && (StatusCode == 0
                || StatusCode is 408 or 429
                || StatusCode >= 500);
}
