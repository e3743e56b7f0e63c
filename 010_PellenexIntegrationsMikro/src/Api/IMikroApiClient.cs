namespace Pellenex.Integrations.Mikro.Api;

/// <summary>
/// Mikro REST çağrıları.
/// Hata durumunda sonuç <see cref="MikroResponse"/> içinde döner.
/// </summary>
public interface IMikroApiClient
{
    /// <summary>Bağlantı sınamasını çalıştırır.</summary>
    Task<MikroResponse> HealthCheckAsync(MikroConnection connection, CancellationToken ct = default);

    /// <summary>
    /// Salt okunur SQL sorgusu çalıştırır. Parametre desteği yoktur; değerler SQL metnine çağıran
    /// tarafından güvenli biçimde yerleştirilmelidir.
    /// </summary>
    Task<MikroResponse> SqlReadAsync(MikroConnection connection, string sql, CancellationToken ct = default);

    /// <summary>
    /// Evrakı (fatura) Mikro'ya gönderir.
    /// <see cref="MikroResponse"/> içindeki evrak numarası ve guid yanıttan çıkarılır (bkz.
    /// <see cref="MikroResponseParser"/>).
    /// <paramref name="evraklar"/> bilerek <see cref="object"/> türündedir; alan adlarını yükü kuran taraf belirler.
    /// </summary>
    Task<MikroResponse> SaveInvoiceAsync(MikroConnection connection, IReadOnlyList<object> evraklar,
        CancellationToken ct = default);

    /// <summary>
    /// Genel amaçlı çağrı. Verilen alanlar doğrulanmadan, olduğu gibi isteğe eklenir.
    /// </summary>
    Task<MikroResponse> CallAsync(MikroConnection connection, string path,
        IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default);
}
