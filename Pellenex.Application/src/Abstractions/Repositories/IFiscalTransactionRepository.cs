using Pellenex.Domain.Fiscal;

namespace Pellenex.Application.Abstractions.Repositories;

// T3-2 / T3-3 — fiscal transactions. Dependent transactions link to an already-active fiscal
// transaction of the same target Sale.
public interface IFiscalTransactionRepository
{
    /// <summary>
    /// New rows only. Later state changes go through UpdateAsync.
    /// </summary>
    Task InsertAsync(FiscalTransaction transaction, CancellationToken ct = default);
    Task<FiscalTransaction?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Use this instead of GetByIdAsync before applying state and calling UpdateAsync, so
    /// concurrent writers on one transaction do not overwrite each other.
    /// </summary>
    Task<FiscalTransaction?> LockForUpdateAsync(Guid id, CancellationToken ct = default);

    // Persist the status/error/warning/display state set by the domain apply* methods.
    Task UpdateAsync(FiscalTransaction transaction, CancellationToken ct = default);

    // Open transactions, not deleted, for the selected terminal.
    Task<IReadOnlyList<FiscalTransaction>> ListOpenByTerminalAsync(Guid terminalId,
        CancellationToken ct = default);
    /// <summary>
    /// Returns the single active transaction that dependent ones link to. Null means the Sale has
    /// nothing to link to yet.
    /// </summary>
    Task<FiscalTransaction?> FindActiveByTargetSaleAsync(Guid saleId, CancellationToken ct = default);

    // Every link-dependent transaction of a target Sale (active or not).
    Task<IReadOnlyList<FiscalTransaction>> ListByTargetSaleAsync(Guid saleId,
        CancellationToken ct = default);

    // Receipt/Z-number reuse guard: any other transaction on the same device serial with the same
    // ReceiptNo (and ZNo when given) inside the lookback window. The caller excludes its own row
    // by passing its id.
    Task<bool> ReceiptNoUsedAsync(string deviceSerialNo, string receiptNo, string? zNo,
        DateTime sinceUtc, Guid excludeTransactionId, CancellationToken ct = default);
}
