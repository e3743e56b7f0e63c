/*
 * Declares per-branch reconciliation over a DateOnly range: building summaries, publishing daily
 * summaries that returns a count, producing a reconciliation report, and reading consolidated
 * party and loyalty balances.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncReconciliationStore
{
    Task<SyncSummary> BuildSummaryAsync(Guid branchId, DateOnly from, DateOnly to, Guid? localBranchId, CancellationToken ct = default);

    Task<int> PublishDailySummariesAsync(Guid branchId, DateOnly from, DateOnly to, CancellationToken ct = default);

    Task<SyncReconciliationReport> ReconcileAsync(Guid branchId, DateOnly from, DateOnly to, Guid? runBy, CancellationToken ct = default);

    Task<IReadOnlyList<ConsolidatedPartyBalance>> GetConsolidatedBalancesAsync(string partyType, CancellationToken ct = default);

    Task<IReadOnlyList<ConsolidatedLoyaltyBalance>> GetConsolidatedLoyaltyAsync(CancellationToken ct = default);
}
