using Pellenex.Domain.Loyalty;

namespace Pellenex.Application.Abstractions.Repositories;

// Append-only ledger (LoyaltyLedger). No update/delete operations on the
// ledger itself; corrections go through Adjust entries.
public interface ILoyaltyLedgerRepository
{
    /// <summary>
    /// When an idempotency retry could insert the same entry twice, call LockCustomerAsync first in
    /// the same transaction.
    /// </summary>
    Task InsertAsync(LoyaltyLedgerEntry entry, CancellationToken ct = default);

    // Explicit per-customer serialization lock for idempotency retry races.
    Task LockCustomerAsync(Guid customerId, CancellationToken ct = default);

    // Signed sum of the customer's ledger points.
    Task<int> GetBalanceAsync(Guid customerId, CancellationToken ct = default);

    /// <summary>
    /// Lets a retry see the entries already written for a sale before inserting again.
    /// </summary>
    Task<IReadOnlyList<LoyaltyLedgerEntry>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);

    // Customer card history (GET /v1/loyalty/customers/{id}/ledger).
    Task<IReadOnlyList<LoyaltyLedgerEntry>> ListByCustomerAsync(Guid customerId, int? limit,
        CancellationToken ct = default);

    // Distinct CustomerIds with a positive signed balance (manager expiry batch).
    Task<IReadOnlyList<Guid>> ListCustomersWithPositiveBalanceAsync(CancellationToken ct = default);

    // Period totals by entry kind (manager loyalty dashboard summary).
    Task<IReadOnlyList<LoyaltyEntryTotal>> SummarizeAsync(DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default);

    // Customers whose running balance is below zero (reconciliation alert).
    Task<int> CountNegativeBalancesAsync(CancellationToken ct = default);
}
