namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Cross-aggregate read for the portion cost consumption reports.
/// One SaleItem → its itemized lines (enriched with product + unit identity), restricted to paid,
/// non-deleted, non-voided sales.
/// </summary>
public interface IPortionCostReportRepository
{
    /// <param name="fromUtc">Inclusive ReceiptAtUtc lower bound.</param>
    /// <param name="toUtc">Exclusive ReceiptAtUtc upper bound.</param>
    /// <param name="cashSessionId">When set, restricts to that session's sales.</param>
    Task<IReadOnlyList<PortionSaleLineRow>> ListPaidSaleLinesAsync(DateTime fromUtc, DateTime toUtc,
        Guid? cashSessionId = default, CancellationToken ct = default);

    /// <summary>
    /// Sale-linked waste voucher lines in the ReceiptAtUtc window.
    /// </summary>
    Task<IReadOnlyList<SaleLinkedWasteRow>> ListSaleLinkedWasteAsync(DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default);

    /// <summary>
    /// All VOID_OUT voucher lines linked to the given sale items — the consumption reversal that
    /// every Sale→Void leaves behind to be balanced against the original SALE_OUT.
    /// </summary>
    Task<IReadOnlyList<ConsumedVoidQuantityRow>> ListConsumedVoidQuantitiesAsync(
        IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default);

    /// <summary>All (non-deleted) lines of stock vouchers of the given document type.</summary>
    Task<IReadOnlyList<StockDocumentMovementRow>> ListDocumentMovementsAsync(string refDocumentType,
        IReadOnlyCollection<Guid> documentIds, CancellationToken ct = default);
}
