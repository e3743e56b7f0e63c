namespace Pellenex.Application.Abstractions;

/// <summary>Licensable product modules.</summary>
public enum LicenseModule
{
    /// <summary>
    /// Bakkal is zero, so an unset module value reads as Bakkal.
    /// </summary>
    Bakkal = 0,
    Restoran = 1,
    Hirdavat = 2,
    MikroEntegrasyon = 3,
    YemeksepetiEntegrasyon = 4,
    TrendyolEntegrasyon = 5,
}
