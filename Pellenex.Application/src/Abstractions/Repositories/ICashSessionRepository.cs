using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Implementers must supply the plain lookups, lock and close. The three bodied members have
/// defaults: the POS lookup ignores the terminal, the stale-session list is always empty, and the
/// late count is always refused (false).
/// </summary>
public interface ICashSessionRepository : IRepository<CashSession>
{
    /// <summary>
    /// Keyed by cashier and terminal with no branch filter, unlike the branch-scoped lookups below.
    /// The default GetOpenForPosAsync never calls this, so a terminal-narrowed lookup needs an
    /// override of that method.
    /// </summary>
    Task<CashSession?> GetOpenAsync(Guid cashierId, Guid terminalId, CancellationToken ct = default);

    // Returns the cashier's single open session across all terminals at the given branch.
    Task<CashSession?> GetOpenByCashierAsync(Guid cashierId, Guid branchId, CancellationToken ct = default);

    // Used only by POS sale/void to lock the open session row against concurrent mutation. Splitting
    // it from GetOpenByCashierAsync keeps read-only callers (settings guard, health, shift authorize)
    // from acquiring a transaction-scoped UPDLOCK that needlessly serializes the read path.
    Task<CashSession?> GetOpenByCashierForUpdateAsync(Guid cashierId, Guid branchId, CancellationToken ct = default);

    // Callers (DrawerService.Dispatch, the POS sale/void path) guarantee transaction ownership
    // themselves; WithinRetryAsync would snapshot a closure that the repo could mistake for the
    // outer transaction.
    Task<CashSession?> LockOpenForUpdateAsync(Guid sessionId, CancellationToken ct = default);

    // Atomic preconditioned close. Returns true when this call securely transitioned the
    // row from Open to Closed (status = Closed at persist); false when zero rows actually changed
    // because another writer closed it first. Callers in the close path throw on false to roll
    // back the surrounding transaction rather than emit duplicate audit rows.
    Task<bool> TryCloseAsync(CashSession entity, CancellationToken ct = default);

    // Terminal-aware overload: implementers may narrow to the terminal when terminalId is
    // non-null; the default ignores it and picks the locking or read-only lookup by forUpdate.
    // branchId still applies so a cashier with a working session on Branch A cannot return into
    // the UI under Branch B.
    Task<CashSession?> GetOpenForPosAsync(Guid cashierId, Guid branchId, Guid? terminalId, bool forUpdate, CancellationToken ct = default)
        => forUpdate
            ? GetOpenByCashierForUpdateAsync(cashierId, branchId, ct)
            : GetOpenByCashierAsync(cashierId, branchId, ct);

    // Used by SessionHealthService to escalate a stuck-open session, and by TerminalService to
    // drive its close recommendation - both scoped within a single branch.
    Task<IReadOnlyList<CashSession>> ListOpenOpenedBeforeAsync(DateTime beforeUtc, Guid? branchId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CashSession>>(Array.Empty<CashSession>());

    // Under close pressure the operator may answer "cannot count now". The session is closed
    // with no denomination backing, its Counted/Variance columns hold expected/0, and the truth
    // lives in the terminal-local voucher printed at close. This writes the deliberate-but-UNVERIFIED
    // count back when connectivity returns: true on the row's first write (below / no / equal HQ
    // count), false when HQ already holds an authoritative total that would be overwritten. A session
    // where a "count later" input happens to match zero exactly is stamped LateCountAtUtc - the
    // backfill is idempotent on that stamp, never on the figures, so the zero-variance case cannot
    // retry forever. Loudly-labelled exception (MA), not computed truth. The
    // default (returns false) keeps test fakes and future implementers compiling unchanged.
    Task<bool> TryRecordLateCountAsync(Guid sessionId, decimal counted, decimal expected, decimal variance,
        DateTime countedAtUtc, CancellationToken ct = default, bool countAssumed = false, string? note = null)
        => Task.FromResult(false);
}
