using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Persistence access for the Z-split segment model — separate from the core
/// <see cref="ICashSessionRepository"/> to keep that interface stable.
/// </summary>
public interface ICashSessionSplitRepository
{
    /// <summary>
    /// Z-report payment rows for one segment: sale cash receipts net of that
    /// segment's own refund rows, grouped by payment type. Spec H4.1 amended
    /// (Opus review): Z ciro == IS_SAYIMI == FisplA net==satis — a refund the
    /// segment paid back in CASH must reduce that segment's cash ciro too, or
    /// three reports on one screen disagree by the cash-refunded sum.
    /// </summary>
    Task<IReadOnlyList<SplitZPayment>> ListZPaymentsAsync(
        Guid sessionId, CancellationToken ct = default);

    /// <summary>Insert a new segment row.</summary>
    Task InsertSegmentAsync(CashSession segment, CancellationToken ct = default);

    /// <summary>Update one segment row (close snapshot).</summary>
    Task UpdateSegmentAsync(CashSession segment, CancellationToken ct = default);

    /// <summary>
    /// Move the sale/refund/movement rows of the time window [fromUtc, toUtc)
    /// into <paramref name="toSessionId"/> (cashier transfer — the sold/
    /// refunded goods physically moved with the drawer), and remove
    /// assignment-failure ledger rows for the SAME window (a transfer erases
    /// the prior decision entirely, spec H4.2-3).
    /// </summary>
    Task MoveRecordsAsync(
        Guid fromSessionId, Guid toSessionId, DateTime fromUtc, DateTime? toUtc,
        DateTime nowUtc, CancellationToken ct = default);
}
