/*
 * Declares the product store used by application code. It offers single lookups by SKU, PLU or id,
 * list queries shaped for the POS grid, back-office management, CSV export and scale PLU loading,
 * and two setters for the image version and the last purchase price. The shown implementation
 * filters its SQL by the current tenant and skips soft-deleted rows.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IProductRepository : IRepository<Product>
{
    Task<Product?> GetBySkuAsync(string sku, CancellationToken ct = default);

    Task<IReadOnlyList<ScalePluRow>> ListForScalePluAsync(Guid? priceListId = null, CancellationToken ct = default);

    /// <summary>
    /// Optional filters combine with AND. A limit turns on paging, ids narrows the result to the
    /// given products, and inactive products appear only when includeInactive is true. The token
    /// sits before limit, so callers who page usually pass named arguments.
    /// </summary>
    Task<IReadOnlyList<ProductListItem>> ListWithCurrentPriceAsync(
        Guid? categoryId = null, Guid? panelId = null, Guid? priceListId = null, string? search = null,
        Guid? branchId = null, Guid? warehouseId = null, CancellationToken ct = default,
        int? limit = null, int offset = 0,
        IReadOnlyCollection<Guid>? ids = null, bool includeInactive = false);

    Task<IReadOnlyList<ProductCsvExportRow>> ListForCsvExportAsync(Guid branchId, Guid warehouseId, CancellationToken ct = default);

    Task<IReadOnlyList<ProductManagementRow>> ListForManagementAsync(Guid branchId, Guid warehouseId, CancellationToken ct = default);

    Task<Product?> GetByPluAsync(string pluCode, CancellationToken ct = default);

    Task SetImageVersionAsync(Guid id, int version, CancellationToken ct = default);

    Task SetLastPurchasePriceAsync(Guid id, decimal price, CancellationToken ct = default);

    Task<ProductListItem?> GetListItemByIdAsync(Guid id, Guid? priceListId = null, Guid? branchId = null, Guid? warehouseId = null, CancellationToken ct = default, bool includeInactive = false);
}
