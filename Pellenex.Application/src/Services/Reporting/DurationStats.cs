namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// İki iş anı arasındaki süreyi dakika cinsinden hesaplayan ve bu süreler üzerinde
/// ortalama ile yüzde dilimi toplaması yapan bekleme/servis süresi yardımcıları.
/// Negatif süreler (zaman kayması veya tutarsız kayıtlardan kaynaklanan) hiç
/// bulunmuyormuş gibi değerlendirilir.
/// </summary>
public static class DurationStats
{
    /// <summary>
    /// <paramref name="from"/> veya <paramref name="to"/> eksikse <c>null</c> döndürür;
    /// aksi halde farkı dakika cinsinden hesaplar. Negatif fark için de <c>null</c>
    /// döndürülür.
    /// </summary>
    public static double? Minutes(DateTime? from, DateTime? to)
    {
        if (from is null || to is null)
            return null;

        var minutes = (to.Value - from.Value).TotalMinutes;
        // A negative span becomes null, so averages and percentiles built from these values leave
        // it out.
        return minutes < 0 ? null : minutes;
    }

    /// <summary>
    /// Değer listesinin ortalamasını döndürür (yuvarlanarak); liste boşsa <c>null</c>.
    /// </summary>
    public static double? Average(IReadOnlyCollection<double> values)
    {
        return values.Count == 0 ? null : Round(values.Average());
    }

    /// <summary>
    /// Lineer interpolasyonlu yüzde dilimi — örn. medyan için p=0.5, P90 için p=0.90.
    /// Değer listesi boşsa <c>null</c> döndürür.
    /// </summary>
    public static double? Percentile(IReadOnlyCollection<double> values, double p)
    {
        if (values.Count == 0) return null;
        var sorted = values.OrderBy(v => v).ToArray();
        // Rank runs from 0 to n-1, so p must lie in 0..1 to keep both indexes in range. With 10,
        // 20, 30, 40 and p=0.9, rank is 2.7 and the result is 30 + 10 × 0.7 = 37.
        var rank = p * (sorted.Length - 1);
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        // When rank is whole, lower equals upper and the exact element is returned.
        var result = sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
        return Round(result);
    }

    /// <summary>
    /// Dakika değerleri için kullanılan ortak tek ondalık (yarımda sıfırdan uzağa)
    /// yuvarlama kuralı.
    /// </summary>
    public static double Round(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);
}
