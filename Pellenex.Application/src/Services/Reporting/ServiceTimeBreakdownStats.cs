namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Adım adım (stage-by-stage) süre dağılımındaki tek bir adımın özeti: adım anahtarı,
/// etiket, ölçüm sayısı, ortalama/ortanca/P90 süreler ve hariç tutulan kayıt sayısı.
/// </summary>
public sealed record ServiceStageStat(
    string Stage,
    string Label,
    int Count,
    double? AvgMinutes,
    double? MedianMinutes,
    double? P90Minutes,
    int ExcludedCount);

/// <summary>
/// Bir anahtara göre etiketli süre kırılımı satırı: öğe sayısı, ortalama kuyruk,
/// hazırlık, servis bekleme ve toplam süreleri ile ortanca toplam süre.
/// </summary>
public sealed record ServiceTimeBreakdownRow(
    string Key,
    string Label,
    int ItemCount,
    double? AvgQueueMinutes,
    double? AvgPrepMinutes,
    double? AvgServiceWaitMinutes,
    double? AvgTotalMinutes,
    double? MedianTotalMinutes);

/// <summary>
/// Misafir sayısına göre ortalama oturma süresi kırılımındaki tek bir kovayı temsil eder.
/// <c>GuestCount</c> bilinmiyorsa <c>null</c> ile gösterilir.
/// </summary>
public sealed record GuestCountSeatRow(
    int? GuestCount,
    string Label,
    int VisitCount,
    double? AvgSeatedMinutes);

/// <summary>
/// Bir masaya yönelik genel ziyaret istatistiklerinin özeti — ziyaret/açık sayısı,
/// ortalama/ortanca oturma süresi ve misafir sayısına göre satırlar.
/// </summary>
public sealed record TableVisitStats(
    int VisitCount,
    int OpenCount,
    double? AvgSeatedMinutes,
    double? MedianSeatedMinutes,
    IReadOnlyList<GuestCountSeatRow> ByGuestCount);

/// <summary>
/// Bir gecikme kovasına göre gecikme sayısı dağılımı satırı.
/// </summary>
public sealed record DelayBucketRow(
    string Key,
    string Label,
    int Count);
