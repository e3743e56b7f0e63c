/*
 * Builds a read-only ProductDetail for one product. It combines the product row with its active
 * default-list price, its stock in the default warehouse for the session's branch, its barcodes
 * and, when a modifier-link repository was supplied, its modifier group ids. All reads share a
 * ReadCommitted transaction that is never committed: the finally block rolls it back whether the
 * method returns a detail, returns not-found or throws. Exceptions are not caught here and reach
 * the caller.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

public sealed class GetProductDetailService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IPriceRepository _prices;
    private readonly IPriceListRepository _priceLists;
    private readonly IBarcodeRepository _barcodes;
    private readonly IStockLevelRepository _stock;
    private readonly IWarehouseRepository _warehouses;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    /// <summary>
    /// Optional; when it is null, the detail reports an empty modifier group list instead of
    /// querying.
    /// </summary>
    private readonly IProductModifierGroupRepository? _modifierLinks;

    public GetProductDetailService(IUnitOfWork uow, IProductRepository products, IPriceRepository prices, IPriceListRepository priceLists, IBarcodeRepository barcodes, IStockLevelRepository stock, IWarehouseRepository warehouses, IClock clock, IPosSession session, IProductModifierGroupRepository? modifierLinks = null)
    {
        _uow = uow;
        _products = products;
        _prices = prices;
        _priceLists = priceLists;
        _barcodes = barcodes;
        _stock = stock;
        _warehouses = warehouses;
        _clock = clock;
        _session = session;
        _modifierLinks = modifierLinks;
    }

    public async Task<Result<ProductDetail>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(id, ct).ConfigureAwait(false);
            // Returning here still passes through the finally block, so the transaction is rolled
            // back on not-found as well.
            if (product is null)
                return Result.Failure<ProductDetail>(Error.NotFound("Ürün"));

            // Varsayılan liste fiyatı + barkodlar + şube stoğu tek pencerede.
            var price = 0m;
            // Price stays 0 when there is no default list or when no price row in it is active at
            // _clock.UtcNow.
            var defaultList = await _priceLists.GetDefaultAsync(ct).ConfigureAwait(false);
            if (defaultList is not null)
            {
                var priceRow = await _prices.GetActiveAsync(id, defaultList.Id, _clock.UtcNow, ct).ConfigureAwait(false);
                if (priceRow is not null)
                    price = priceRow.Amount;
            }

            // Stock likewise stays 0 when there is no default warehouse or no stock row. The
            // lookup is keyed by the session's branch, the product and the warehouse.
            var stockQty = 0m;
            StockLevel? level = null;
            var wh = await _warehouses.GetDefaultAsync(ct).ConfigureAwait(false);
            if (wh is not null)
            {
                // level is declared outside this block because its ReorderLevel is read again when
                // the result is built; it stays null when there is no warehouse or no row.
                level = await _stock.GetAsync(_session.BranchId, id, wh.Id, ct).ConfigureAwait(false);
                if (level is not null) stockQty = level.Quantity;
            }

            var barcodes = await _barcodes.ListByProductAsync(id, ct).ConfigureAwait(false);

            // Links are sorted by ascending SortOrder before their group ids are taken, so the ids
            // keep that order.
            var modifierGroupIds = _modifierLinks is null
                ? new List<Guid>()
                : (await _modifierLinks.ListByProductIdsAsync(new[] { id }, ct).ConfigureAwait(false))
                    .OrderBy(l => l.SortOrder)
                    .Select(l => l.GroupId)
                    .ToList();

            return Result.Success(new ProductDetail(
                Id: product.Id,
                Sku: product.Sku,
                Name: product.Name,
                Description: product.Description,
                CategoryId: product.CategoryId,
                PanelId: product.PanelId,
                UnitId: product.UnitId,
                TaxId: product.TaxId,
                IsActive: product.IsActive,
                ImageVersion: product.ImageVersion,
                Price: price,
                Stock: stockQty,
                Barcodes: barcodes.Select(b => b.Code).ToList(),
                IsFixedPrice: product.IsFixedPrice,
                ReorderLevel: wh is null ? null : level?.ReorderLevel,
                LastPurchasePrice: product.LastPurchasePrice,
                IsWeighted: product.IsWeighted,
                PluCode: product.PluCode,
                ModifierGroupIds: modifierGroupIds,
                ManufacturerCode: product.ManufacturerCode,
                Brand: product.Brand));
        }
        finally
        {
            // Rollback is the only way this transaction ends, since nothing in this method writes.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
