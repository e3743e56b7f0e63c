namespace Pellenex.Application.Abstractions;

/// <summary>
/// Son gönderilen destek talebinin yalnız kısa onay kodunu yerelde tutar —
/// müşteri "bekleyen kaydı gör" ile kaldığı yerden sorgulayabilsin diye.
/// Paket hiç yerelde tutulmaz; yalnız sunucu onaylayınca aktivasyon akışı
/// (<see cref="ILicenseKeyStore"/>) devralır.
/// </summary>
public interface ILicenseRequestStore
{
    /// <summary>
    /// Holds only the short confirmation code; the package is never stored.
    /// </summary>
    void Save(StoredLicenseRequest request);
    /// <summary>
    /// Null when none is saved.
    /// </summary>
    StoredLicenseRequest? Load();
    void Clear();
}
