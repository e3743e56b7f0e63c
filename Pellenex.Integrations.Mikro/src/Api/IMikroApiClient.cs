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

    /// <summary>Tahsilat evrakını (tek satır) açıklamasıyla gönderir.</summary>
    Task<MikroResponse> SaveTahsilatAsync(MikroConnection connection, IReadOnlyDictionary<string, object?> satir, string aciklama,
        CancellationToken ct = default);

    /// <summary>Cari kartı gönderir.</summary>
    Task<MikroResponse> SaveCariAsync(MikroConnection connection, IReadOnlyDictionary<string, object?> cari, CancellationToken ct = default);

    /// <summary>VKN/TCKN'nin e-Fatura mükellefi olup olmadığını sorar.</summary>
    Task<MikroResponse> QueryEMukellefAsync(MikroConnection connection, string vknTckn, CancellationToken ct = default);

    /// <summary>Kaydedilmiş faturayı (seri/sıra) e-Belge olarak gönderir.</summary>
    Task<MikroResponse> SendEFaturaAsync(MikroConnection connection, string? seri, int sira, int tip, CancellationToken ct = default);

    /// <summary>Gönderilmiş e-Belgenin durumunu ETTN/GUID ile sorar.</summary>
    Task<MikroResponse> QueryEBelgeStatusAsync(MikroConnection connection, string reference, bool eArsiv, CancellationToken ct = default);

    /// <summary>Faturanın PDF'i (base64 metin).</summary>
    Task<MikroResponse> GetFaturaPdfAsync(MikroConnection connection, string guid, CancellationToken ct = default);

    /// <summary>
    /// Genel amaçlı çağrı. Verilen alanlar doğrulanmadan, olduğu gibi isteğe eklenir.
    /// </summary>
    Task<MikroResponse> CallAsync(MikroConnection connection, string path,
        IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default);
}
