using Pellenex.Domain.Fiscal;

namespace Pellenex.Application.Abstractions.Repositories;

// T3-5 — TSM integration: branch settings (one per branch), per-terminal terminal config +
// device match, and the lease/poll/release/mark-processed lifecycle.
//
// Leasing uses TSMBusy = 0 and releases back to TSMBusy = 0. Selection: TSMProcessed = 0 AND
// TSMOrderNoSet = 0 AND TSMBusy = 0 AND confirmed Pending + at least one open item + not yet
// expired.
public interface IFiscalTsmRepository
{
    Task<TsmBranchSettingsRow> GetSettingsAsync(Guid branchId, CancellationToken ct = default);
    Task UpsertSettingsAsync(Guid branchId, string email, string passwordProtected, Guid? userId,
        CancellationToken ct = default);

    Task<TsmTerminalRow> GetTerminalAsync(Guid terminalId, CancellationToken ct = default);
    /// <summary>
    /// One terminal row per terminal. Returns nothing, unlike SetTerminalMatchAsync, which reports
    /// a concurrently deleted terminal.
    /// </summary>
    Task UpsertTerminalAsync(Guid terminalId, string csn, bool allDevices, Guid? userId,
        CancellationToken ct = default);

    // sp_SATIS_TSM_CIHAZ_SYNC write-back: Csn/TSMMatchID/TSMMatchName straight from the response.
    // Returns false for a concurrently deleted terminal.
    Task<bool> SetTerminalMatchAsync(Guid terminalId, string? csn, string matchId, string matchName,
        Guid? userId, CancellationToken ct = default);

    // TSM-global OrderNo sequence (sp_SATIS_TSM_SIPARISNO_GETIR).
    Task<int> NextOrderNoAsync(CancellationToken ct = default);

    // Per-row leasing primitive: claims one row → Processing with the lease timestamps.
    Task<FiscalTransaction?> TryLeaseAsync(Guid transactionId, DateTime nowUtc, DateTime leaseUntilUtc,
        bool requirePending, CancellationToken ct = default);

    // Due-row selection + lease in one call. Rows are leased atomically.
    Task<IReadOnlyList<FiscalTransaction>> LeaseDueAsync(DateTime nowUtc, DateTime leaseUntilUtc,
        int limit, CancellationToken ct = default);

    // OrderID/TSMStatus + next poll time. False when the row is concurrently deleted.
    Task<bool> SetOrderAsync(Guid transactionId, string orderId, string status, DateTime nowUtc,
        DateTime nextPollAtUtc, CancellationToken ct = default);

    /// <summary>
    /// Records a submit attempt on a leased row. The lease ends only through ReleaseAsync or
    /// MarkProcessedAsync.
    /// </summary>
    Task MarkSubmitAttemptAsync(Guid transactionId, DateTime nowUtc, CancellationToken ct = default);

    /// <summary>
    /// Returns the row to TSMBusy = 0 and sets the next poll time. pollErrors and setError/error
    /// let one call record both a failed poll and the release.
    /// </summary>
    Task ReleaseAsync(Guid transactionId, string? tsmStatus, int pollErrors, DateTime nextPollAtUtc,
        bool setError, string? error, CancellationToken ct = default);

    /// <summary>
    /// Sets TSMProcessed, so the row no longer matches due-row selection, which requires
    /// TSMProcessed = 0.
    /// </summary>
    Task MarkProcessedAsync(Guid transactionId, DateTime nowUtc, CancellationToken ct = default);
}
