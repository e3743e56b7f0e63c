/*
 * Immutable records only, with no behavior: a branch sync summary over a date range, a
 * reconciliation report of branch-versus-center differences, and party balances split by branch.
 */
namespace Pellenex.Application.Abstractions.Sync;

public sealed record SyncSummary(
    Guid BranchId,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<SyncSummaryLine> Lines,
    int OutboxBacklog,
    int QuarantineCount);

/// <summary>
/// One compared key, holding the count and amount on the branch side and on the center side.
/// </summary>
public sealed record SyncReconciliationDifference(
    string Key,
    string Description,
    long BranchCount,
    decimal BranchAmount,
    long CenterCount,
    decimal CenterAmount);

public sealed record SyncReconciliationReport(
    Guid RunId,
    Guid BranchId,
    DateOnly From,
    DateOnly To,
    string Status,
    IReadOnlyList<SyncReconciliationDifference> Differences,
    IReadOnlyList<DateOnly> MissingSummaryDays,
    int BranchOutboxBacklog,
    int CenterQuarantineCount);

public sealed record BranchPartyBalance(
    Guid BranchId,
    string BranchName,
    decimal Balance,
    bool IsCenter);

/// <summary>
/// Total is stored as given; nothing here derives it from Branches.
/// </summary>
public sealed record ConsolidatedPartyBalance(
    Guid PartyId,
    string PartyName,
    IReadOnlyList<BranchPartyBalance> Branches,
    decimal Total);
