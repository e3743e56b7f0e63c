namespace Pellenex.Application.Abstractions;

/// <summary>
/// Uygulamanın lisans sunucusuna çevrimiçi aktivasyon isteği gönderme soyutlaması.
/// Somut uygulama (HTTP) Infrastructure katmanındadır; böylece Application HTTP bağlılığı olmadan kalır.
/// </summary>
public interface ILicenseOnlineActivator
{
    /// <summary>
    /// Has no default body, so every implementation must supply it. PreviewAsync, by contrast,
    /// falls back to reporting the server as unreachable.
    /// </summary>
    Task<OnlineActivationResult> ActivateAsync(string key, CancellationToken ct);

    /// <summary>
    /// Sunucuyu lisansı yüklemeden sorgular; yanıttaki modül listesini bildirir.
    /// Varsayılan uygulama önizleme desteklemeyen kaynaklar içindir ve her zaman
    /// sunucuya ulaşılamadı döner.
    /// </summary>
    public Task<OnlinePreviewResult> PreviewAsync(string key, CancellationToken ct)
        => Task.FromResult(new OnlinePreviewResult(OnlineActivationStatus.ServerUnreachable,
            "Önizleme desteklenmiyor.", null));
}

/// <summary>
/// Etkinleştirme yoklamasının sonucu (etkinleştirmeyi yapmadan önce): anahtarın kapsadığı modüller.
/// </summary>
public sealed record OnlinePreviewResult(
    OnlineActivationStatus Status,
    string Message,
    IReadOnlySet<LicenseModule>? Modules = null);
