namespace Pellenex.Application.Abstractions;

/// <summary>
/// Sequential sale-number source. The default implementation
/// (<c>FallbackSaleNumberGenerator</c>) derives
/// <c>S-{branchCode}-{YYYYMMDD}-{NNNNNN}</c> from the current local day's
/// sale count; replaced with a PostgreSQL sequence once the database driver
/// is wired — the interface is unchanged.
/// </summary>
public interface ISaleNumberGenerator
{
    /// <summary>Next sequential sale number for the current branch and local day.</summary>
    string Next();

    /// <summary>
    /// Next refund-note number for the current branch and local day —
    /// mirrors <see cref="Next"/>'s <c>S-{branchCode}-{YYYYMMDD}-{NNNNNN}</c>
    /// scheme with an <c>R-</c> prefix (<c>R-{branchCode}-{YYYYMMDD}-{NNNNNN}</c>)
    /// so refund notes sort alongside, but are distinguishable from, sales.
    /// </summary>
    string NextRefund();

    /// <summary>
    /// Next sayım-fişi no for a stock-count that will be rendered with
    /// <c>StockCount.InventoryCountDocument</c> — mirrors
    /// <see cref="NextRefund"/>'s <c>R-{branchCode}-{YYYYMMDD}-{NNNNNN}</c>
    /// scheme with an <c>SF</c> prefix (<c>SF-{branchCode}-{YYYYMMDD}-{NNNNNN}</c>)
    /// so the fiş sorts alongside, but is distinguishable from, refund notes
    /// and from the paper receipts. Used ONLY for that printed fiş, never
    /// stored on the session (a session's gerçek id is its own Guid).
    /// </summary>
    string NextStockCount();
}
