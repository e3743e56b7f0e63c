/*
 * Builds the headquarters view of each branch by combining raw branch rows from IHqBranchStore
 * with the latest HQ menu version and the current clock time. ListAsync and GetAsync read the
 * clock once and use that instant both as the UTC date passed to the store and as the reference
 * time for Build. Build then derives the freshness status, data age and menu sync flag without any
 * I/O.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Sync;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Sync;

/// <summary>
/// Merkez şube filosu listesi / detay özeti.
/// Salt-okunur; şimdiki zaman <see cref="IClock"/>'tan alınır. Tazelik etiketi sunucuda
/// hesaplanır (<see cref="BranchFreshness"/>). Eşikler <see cref="HqOperationsOptions"/>'ten.
/// </summary>
public sealed class HqBranchOverviewService
{
    private readonly IHqBranchStore _store;
    private readonly IClock _clock;
    private readonly HqOperationsOptions _options;

    public HqBranchOverviewService(
        IHqBranchStore store,
        IClock clock,
        IOptions<HqOperationsOptions>? options = null)
    {
        _store = store;
        _clock = clock;
        // With no options supplied, the default HqOperationsOptions thresholds are used.
        _options = options?.Value ?? new HqOperationsOptions();
    }

    public async Task<IReadOnlyList<HqBranchOverview>> ListAsync(CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        var rows = await _store.ListAsync(DateOnly.FromDateTime(now), ct).ConfigureAwait(false);
        var hqVersion = await _store.GetLatestHqMenuVersionAsync(ct).ConfigureAwait(false);
        return rows.Select(r => Build(r, hqVersion, now)).ToList();
    }

    public async Task<HqBranchOverview?> GetAsync(Guid branchId, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        var row = await _store.GetAsync(branchId, DateOnly.FromDateTime(now), ct).ConfigureAwait(false);
        // An unknown branch returns null before the menu version is queried.
        if (row is null)
        {
            return null;
        }
        var hqVersion = await _store.GetLatestHqMenuVersionAsync(ct).ConfigureAwait(false);
        return Build(row, hqVersion, now);
    }

    /// <summary>Saf hizalama+hesap (test edilebilir, I/O'suz). Eşikler
    /// <see cref="HqOperationsOptions"/>'ten gelir.</summary>
    public HqBranchOverview Build(HqBranchRaw r, int? hqMenuVersion, DateTime nowUtc)
    {
        // A branch with no recorded data gets a null age, and that null is passed to Classify as
        // is.
        var ageSpan = r.LastDataAtUtc is { } last ? nowUtc - last : (TimeSpan?)null;
        var status = BranchFreshness.Classify(ageSpan, _options.DelayedAfter, _options.OfflineAfter);
        // The flag is null when HQ has no menu version. It is false when the branch version is
        // missing or differs: HQ 7 with branch 7 gives true, and HQ 7 with branch null gives
        // false.
        bool? inSync = hqMenuVersion.HasValue
            ? r.BranchMenuVersion is { } bv && bv == hqMenuVersion.Value
            : null;

        // DataAgeSeconds floors the age and clamps it at zero, so 90.7 s becomes 90 and a
        // timestamp later than nowUtc becomes 0.
        return new HqBranchOverview(
            BranchId: r.BranchId,
            Code: r.Code,
            Name: r.Name,
            IsActive: r.IsActive,
            Freshness: status,
            FreshnessLabel: BranchFreshness.Label(status),
            DataAgeSeconds: ageSpan is { } a ? (long)Math.Max(0, Math.Floor(a.TotalSeconds)) : null,
            LastDataAtUtc: r.LastDataAtUtc,
            LastPushAtUtc: r.LastPushAtUtc,
            LastPullAtUtc: r.LastPullAtUtc,
            StatusReportedAtUtc: r.StatusReportedAtUtc,
            OutboxBacklog: r.OutboxBacklog,
            OutboxRejected: r.OutboxRejected,
            QuarantinedCount: r.QuarantinedCount,
            BlockedCount: r.BlockedCount,
            RejectedCount: r.RejectedCount,
            FeedState: r.FeedState,
            BranchMenuVersion: r.BranchMenuVersion,
            HqMenuVersion: hqMenuVersion,
            MenuInSync: inSync,
            LastReconcile: r.LastReconcile,
            Today: r.Today);
    }
}
