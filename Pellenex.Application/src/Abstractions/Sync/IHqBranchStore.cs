/*
 * Declares HQ reads of the branch list and of single branches for a given UTC date, plus an
 * optional latest HQ menu version.
 */
namespace Pellenex.Application.Abstractions.Sync;

/// <summary>HQ'da şube listesi/bağlantı durumu okuması.</summary>
public interface IHqBranchStore
{
    Task<IReadOnlyList<HqBranchRaw>> ListAsync(DateOnly todayUtc, CancellationToken ct = default);

    Task<HqBranchRaw?> GetAsync(Guid branchId, DateOnly todayUtc, CancellationToken ct = default);

    Task<int?> GetLatestHqMenuVersionAsync(CancellationToken ct = default);
}
