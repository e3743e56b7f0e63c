namespace Pellenex.Application.Operations;

/// <summary>
/// <see cref="SchemaCompatibility.Compare"/> değerlendirmesinin sonucu.
/// </summary>
/// <param name="DatabaseLevel">Veritabanındaki uygulanmış şema seviyesi.</param>
/// <param name="PackageLevel">Paketin şema seviyesi.</param>
/// <param name="Direction">Üç yönlü sınıflandırma — <c>Same</c>, <c>Upgrade</c> veya <c>Downgrade</c>.</param>
public sealed record SchemaCompatResult(int DatabaseLevel, int PackageLevel, SchemaDirection Direction)
{
    /// <summary>
    /// Aynı seviye veya ilerleme ise <see langword="true" />; yalnız geri adım (<see cref="SchemaDirection.Downgrade"/>) reddedilir.
    /// </summary>
    public bool IsAllowed => Direction != SchemaDirection.Downgrade;

    /// <summary>
    /// Yöne göre, her iki seviyenin etiketini içeren görünüm mesajı.
    /// </summary>
    public string Message => Direction switch
    {
        SchemaDirection.Same => $"Şema uyumlu: veritabanı ve paket aynı seviyede ({SchemaCompatibility.Label(DatabaseLevel)}).",
        SchemaDirection.Upgrade => $"Şema uyumlu: güncelleme veritabanını {SchemaCompatibility.Label(DatabaseLevel)} → " +
                                   $"{SchemaCompatibility.Label(PackageLevel)} ilerletecek.",
        _ => $"Veritabanı daha yeni bir sürümde ({SchemaCompatibility.Label(DatabaseLevel)}); bu paket en fazla " +
             $"{SchemaCompatibility.Label(PackageLevel)} şemasını tanıyor. Eski sürüme dönmek için kanıtlanmış " +
             "yedekten geri yükleme gerekir."
    };
}
