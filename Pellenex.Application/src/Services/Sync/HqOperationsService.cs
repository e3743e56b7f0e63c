using System;
using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Application.Services.Sync;

/// <summary>
/// Merkezi (HQ) operasyon ekranı tazelik eşikleri.
/// </summary>
public sealed class HqOperationsOptions
{
    public const string SectionName = "Sync:Hq";

    public TimeSpan DelayedAfter { get; set; } = TimeSpan.FromMinutes(15);

    public TimeSpan OfflineAfter { get; set; } = TimeSpan.FromHours(2);
}

/// <summary>
/// Şube verisinin yaşına göre tazelik sınıflandırması.
/// </summary>
public static class BranchFreshness
{
    public const string Current = "Guncel";
    public const string Delayed = "Gecikmeli";
    public const string Offline = "BaglantiYok";

    /// <summary>
    /// Yaş kestirimi. <b>Strict "&gt;"</b>: yaş eşiğe TAM eşitse bir üst sınıfa geçilmez.
    /// Yaş bilinmiyorsa (null) → offline.
    /// </summary>
    public static string Classify(TimeSpan? age, TimeSpan delayedAfter, TimeSpan offlineAfter)
    {
        if (age is null)
        {
            return Offline;
        }
        var value = age.Value;
        // Offline is checked first, so it wins even if delayedAfter is larger than offlineAfter.
        // With the defaults of 15 min and 2 h, an age of exactly 15 min is current, 16 min is
        // delayed, exactly 2 h is still delayed, and anything over 2 h is offline.
        if (value > offlineAfter)
        {
            return Offline;
        }
        return value > delayedAfter ? Delayed : Current;
    }

    /// <summary>
    /// Any unrecognised state, not only Offline, gets the offline text. Delayed is shown as its own
    /// code string.
    /// </summary>
    public static string Label(string state) => state switch
    {
        Current => "Güncel",
        Delayed => Delayed,
        _ => "Bağlantı yok",
    };
}

/// <summary>
/// Merkezi (HQ) operasyon ekranı için şube özeti: tazelik, senkron kuyruğu, menü sürümü,
/// son mutabakat ve günün özeti.
/// </summary>
public sealed record HqBranchOverview(
    Guid BranchId,
    string Code,
    string Name,
    bool IsActive,
    string Freshness,
    string FreshnessLabel,
    long? DataAgeSeconds,
    DateTime? LastDataAtUtc,
    DateTime? LastPushAtUtc,
    DateTime? LastPullAtUtc,
    DateTime? StatusReportedAtUtc,
    int? OutboxBacklog,
    int? OutboxRejected,
    int QuarantinedCount,
    int BlockedCount,
    int RejectedCount,
    string FeedState,
    int? BranchMenuVersion,
    int? HqMenuVersion,
    bool? MenuInSync,
    HqReconcileInfo LastReconcile,
    HqTodaySummary Today);
