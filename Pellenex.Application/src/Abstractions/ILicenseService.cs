namespace Pellenex.Application.Abstractions;

/// <summary>
/// Çalıştırılabilir temel lisans sözleşmesi: geçerlilik, müşteri, makine kodu,
/// sürüm ve lisansın kapsadığı modüller.
/// </summary>
public interface ILicenseService
{
    PackageMode Mode { get; }
    bool IsValid { get; }
    string? InvalidReason { get; }
    string? Customer { get; }
    string MachineCode { get; }
    int? MajorVersion { get; }
    string AppVersion { get; }
    int AppMajorVersion { get; }
    IReadOnlySet<LicenseModule> Modules { get; }

    // Deneme süresi — varsayılan olarak kapalı.
    bool IsTrial => false;
    DateTime? TrialEndsUtc => null;
    bool CanStartTrial => false;
    int TrialDurationDays => 0;
    /// <summary>
    /// The default returns a failure result instead of throwing, so implementations without a trial
    /// need not override it.
    /// </summary>
    LicenseActivationResult StartTrial(LicenseModule module)
        => new(false, "Deneme süresi bu kurulumda kullanılamıyor.");

    bool HasModule(LicenseModule module);

    void Reload();

    LicenseActivationResult Activate(string token);

    /// <summary>
    /// The default returns an empty module set, never null, so callers can enumerate it without a
    /// check.
    /// </summary>
    LicensePreviewResult Preview(string token)
        => new(false, "Lisans önizlemesi desteklenmiyor.", new HashSet<LicenseModule>());
}
