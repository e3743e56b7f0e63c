namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// Member names are signed via ToString(), so renaming one breaks verification of stored results.
/// </summary>
public enum FiscalResultStatus
{
    /// <summary>ÖKC fişi basıp kapattı.</summary>
    Success = 0,
    /// <summary>Operatör cihaz ekranından iptal etti; fiş basılmadı.</summary>
    Cancelled = 1,
    /// <summary>Operatör cihaz ekranından fişi iptal (void) etti — ödeme alınmadı.</summary>
    Voided = 2,
    /// <summary>Cihaz offline/hatalı; fiş basılmadı.</summary>
    DeviceNotReady = 3,
    /// <summary>Driver hatası veya geçersiz istek.</summary>
    Error = 4
}
