using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// <para>Lisans yapılandırması (<c>appsettings "License"</c>). Yol bildirilmezse
/// <c>license.lic</c> kullanılır.</para>
///
/// <para><c>Mode</c>: kurulumun paket modu.</para>
/// </summary>
public sealed class LicenseOptions
{
    public const string SectionName = "License";

    public string FilePath { get; set; } = "license.lic";

    /// <summary>
    /// When unset, Mode keeps the enum's default (zero) value.
    /// </summary>
    public PackageMode Mode { get; set; }
}
