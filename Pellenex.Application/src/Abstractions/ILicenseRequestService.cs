namespace Pellenex.Application.Abstractions;

/// <summary>
/// Anahtarsız kurulum için destek-talep akışı: kısa bir talep formu gider,
/// kayıt offline-imzalı bir paket olarak geri alınır.
/// </summary>
public interface ILicenseRequestService
{
    /// <summary>Talebi gönderir; yalnız kısa bir onay kodu döner (paket hiç inmez).</summary>
    Task<LicenseRequestResult> SubmitAsync(LicenseRequestInput input, CancellationToken ct);

    /// <summary>
    /// Daha önce gönderilip beklemede olan talebin durumunu sorar
    /// ("bekleyen kaydı gör"). Kayıtlı bir talep yoksa ya da bu makineyle
    /// eşleşmiyorsa <see cref="LicenseRequestOutcome.Invalid"/> döner.
    /// </summary>
    /// <remarks>
    /// <paramref name="confirmReplace"/> = false iken başka bir ağdaki sunucudan
    /// <c>Activated</c> dönerse ve yerelde bakılmayı bekleyen bir talep varsa
    /// state DEĞİŞTİRİLMEZ — sonuç "aynı isimli başka sunucu" riski taşıdığı için
    /// operatörün "o benim, değiştir" demesi beklenir (bkz.
    /// <c>CheckLicenseRequestHandler.ForeignHostSuccess</c>); StoredLicenseRequest
    /// dosyasına hiç dokunulmaz, operatör bekleyen talebi olduğu gibi korur. True
    /// gelirse normal akış devam eder ve anahtar (geri uyumlu olarak) kaydedilir.
    /// </remarks>
    Task<LicenseRequestResult> GetStatusAsync(CancellationToken ct, bool confirmReplace = false);
}
