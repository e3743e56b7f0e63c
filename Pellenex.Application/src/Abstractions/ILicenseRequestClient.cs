namespace Pellenex.Application.Abstractions;

/// <summary>
/// Çevrimiçi lisans isteği girdisi — kullanıcının formdan doldurduğu alanlar.
/// Salt-okunur: dışarıdan değiştirilemez, her çağıran kendi örneğini kurar.
/// </summary>
public sealed record LicenseRequestInput(
    string Title,
    string TaxNo,
    string TaxOffice,
    string Phone,
    string Email,
    string City,
    string Address,
    string Note,
    IReadOnlyList<string> Modules);

/// <summary>
/// Çevrimiçi lisans isteği sonucu — Application'ın kendi, istemci-bağımsız soyutlaması.
/// </summary>
public sealed record LicenseRequestResult(
    LicenseRequestOutcome Outcome,
    LicenseRequestState State,
    string? Code,
    string Message,
    string? Warning = null,
    IReadOnlyList<string>? LostModules = null,
    bool AutoRetry = true)
{
    /// <summary>
    /// Depends only on Outcome; State, Code and LostModules are reported separately. AutoRetry
    /// stays true unless the creator passes false.
    /// </summary>
    public bool Success => Outcome == LicenseRequestOutcome.Success;
}

/// <summary>
/// Kaydedilmiş son talep durumu — bekleyen talebin sessiz kontrolü / yeniden denemesi için.
/// </summary>
public sealed record StoredLicenseRequest(
    string Secret,
    string MachineId,
    string? Code,
    LicenseRequestState State);
