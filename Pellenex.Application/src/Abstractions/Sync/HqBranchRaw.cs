/*
 * Immutable records describing a branch's sync timestamps, outbox and queue counts, last reconcile
 * run and daily sales, nested so that one branch row carries all of them.
 */
namespace Pellenex.Application.Abstractions.Sync;

public sealed record HqBranchRaw(
    Guid BranchId,
    string Code,
    string Name,
    bool IsActive,
    DateTime? LastDataAtUtc,
    DateTime? LastPushAtUtc,
    DateTime? StatusReportedAtUtc,
    DateTime? LastPullAtUtc,
    int? OutboxBacklog,
    int? OutboxRejected,
    int QuarantinedCount,
    int BlockedCount,
    int RejectedCount,
    int? BranchMenuVersion,
    string FeedState,
    HqReconcileInfo? LastReconcile,
    HqTodaySummary? Today);

public sealed record HqReconcileInfo(
    Guid RunId,
    string Status,
    int DifferenceCount,
    DateTime RunAtUtc,
    DateOnly From,
    DateOnly To)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so any status other than exactly "Match", such
    /// as "match" or "Mismatch", counts as a difference.
    /// </summary>
    public bool HasDifference => !string.Equals(Status, "Match", StringComparison.Ordinal);
}

public sealed record HqTodaySummary(
    DateOnly Day,
    long SalesCount,
    decimal SalesTotal,
    IReadOnlyList<HqPaymentTotal> Payments,
    DateTime GeneratedAtUtc);

/// <summary>
/// One payment method's count and amount within a daily summary's Payments list.
/// </summary>
public sealed record HqPaymentTotal(
    string Method,
    long Count,
    decimal Amount);
