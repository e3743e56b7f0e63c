using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// <c>reportsettings</c> satırından türetilen salt okunur servis bedeli ve kuver
/// yapılandırması.
/// </summary>
public sealed record ServiceChargeConfig(
    bool ServiceChargeEnabled,
    decimal ServiceChargePercent,
    bool CoverEnabled,
    decimal CoverAmountPerGuest,
    Guid? ServiceTaxId)
{
    /// <summary>
    /// Ayar satırından yapılandırmayı oluşturur. Satır yoksa (<c>null</c>) her şey
    /// kapalı varsayılır.
    /// </summary>
    public static ServiceChargeConfig From(ReportSettingsRow? row)
        => row is null
            ? new ServiceChargeConfig(false, 0, false, 0, null)
            : new ServiceChargeConfig(row.ServiceChargeEnabled,
                row.ServiceChargePercent, row.CoverEnabled,
                row.CoverAmountPerGuest, row.ServiceTaxId);

    /// <summary>
    /// Servis bedeli (<c>ServiceChargeEnabled</c> + <c>Percent&gt;0</c>) veya kuver
    /// (<c>CoverEnabled</c> + <c>Tutar&gt;0</c>) uygulanacaksa <c>true</c>.
    /// </summary>
    public bool AnyEnabled
        => ServiceChargeEnabled && ServiceChargePercent > 0
            || CoverEnabled && CoverAmountPerGuest > 0;
}
