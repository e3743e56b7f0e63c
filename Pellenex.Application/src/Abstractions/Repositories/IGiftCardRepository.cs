using Pellenex.Domain.GiftCards;

namespace Pellenex.Application.Abstractions.Repositories;

// Per-row sp_ pattern rather than a generic CRUD. Status transitions go
// through the MediatR layer, which gates them on UpdatedAtUtc (DB timestamp as the concurrency
// token).
public interface IGiftCardRepository
{
    Task InsertBatchAsync(GiftCardBatch batch, CancellationToken ct = default);
    /// <summary>
    /// Returns how many cards were actually inserted. Conflicting rows are skipped, so the count
    /// can fall below cards.Count: for example, 100 given and 97 inserted when 3 conflict.
    /// </summary>
    Task<int> InsertCardsIgnoreConflictAsync(IReadOnlyList<GiftCard> cards, CancellationToken ct = default);
    Task<GiftCardBatch?> GetBatchAsync(Guid batchId, CancellationToken ct = default);
    Task<GiftCardBatch?> GetBatchForUpdateAsync(Guid batchId, CancellationToken ct = default);
    Task UpdateBatchAsync(GiftCardBatch batch, CancellationToken ct = default);
    Task<IReadOnlyList<GiftCardBatchRow>> ListBatchesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<GiftCard>> ListCardsByBatchAsync(Guid batchId, CancellationToken ct = default);

    Task<GiftCard?> GetByNumberAsync(string number, CancellationToken ct = default);
    /// <summary>
    /// Load through the ForUpdate variants before UpdateCardAsync, since status changes are gated
    /// on UpdatedAtUtc.
    /// </summary>
    Task<GiftCard?> GetByNumberForUpdateAsync(string number, CancellationToken ct = default);
    Task<GiftCard?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<GiftCard?> GetByIdForUpdateAsync(Guid id, CancellationToken ct = default);
    Task UpdateCardAsync(GiftCard card, CancellationToken ct = default);

    // sp_GiftCard_CancelUnsoldByBatch faithful set-op blind-cancellation.
    Task<int> CancelPrintedInBatchAsync(Guid batchId, string reason, DateTime nowUtc, Guid? userId,
        CancellationToken ct = default);

    Task InsertLedgerAsync(GiftCardLedgerEntry entry, CancellationToken ct = default);
    /// <summary>
    /// Lookup by requestId, so a retried request finds its existing ledger entry instead of writing
    /// a second one.
    /// </summary>
    Task<GiftCardLedgerEntry?> GetLedgerByRequestAsync(Guid requestId, CancellationToken ct = default);
    Task<IReadOnlyList<GiftCardLedgerEntry>> ListLedgerAsync(Guid cardId, int limit,
        CancellationToken ct = default);

    // Sales-by-card list for the return-loyalty rules (sp_SATIS_IADE:880-923).
    Task<IReadOnlyList<GiftCardLedgerEntry>> ListLedgerBySaleAsync(Guid saleId, CancellationToken ct = default);

    // sp_VW_BakiyeTemelGiftCard SUM(IslemTutari) faithful — InitialBalance excluded.
    Task<decimal> SumLedgerAsync(Guid cardId, CancellationToken ct = default);

    // sp_RAPOR_HEDIYE_KARTI (batch summary + batch × card detail, one call;
    // Cards is grouped in memory into Batches).
    Task<GiftCardReportRow> ReportAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, DateTime nowUtc,
        CancellationToken ct = default);

    // Cash-session report integration (sp_RAPOR_NAKIT_ANALIZ:364-380):
    // Satis-sourced GiftCardLedger InitialBalance rows grouped by SaleAmounts.OdemeTuru=12.
    Task<decimal> SumCardLoadsBySessionAsync(Guid cashSessionId, CancellationToken ct = default);
}
