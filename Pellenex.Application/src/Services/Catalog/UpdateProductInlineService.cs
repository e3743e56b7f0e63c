/*
 * Applies a partial inline edit to one product inside a single ReadCommitted unit of work, acting
 * on each nullable input field only when it is set. Negative values and protected products are
 * rejected before the transaction starts, so those rejections never open one. Tax, active flag and
 * purchase price are changed on the loaded product and saved with a single update. The price goes
 * to the default price list, and a stock quantity becomes an adjustment movement for the
 * difference in the default warehouse of the session's branch. Each failure inside the transaction
 * rolls back before returning, and any exception is logged, rolled back and returned as a generic
 * failure.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Holds only the injected collaborators, and each ExecuteAsync call runs its own transaction
/// through _uow.
/// </summary>
public sealed class UpdateProductInlineService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IPriceRepository _prices;
    private readonly IPriceListRepository _priceLists;
    private readonly ITaxRepository _taxes;
    private readonly IStockLevelRepository _stock;
    private readonly IStockMovementRepository _movements;
    private readonly IWarehouseRepository _warehouses;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<UpdateProductInlineService> _logger;

    public UpdateProductInlineService(
        IUnitOfWork uow,
        IProductRepository products,
        IPriceRepository prices,
        IPriceListRepository priceLists,
        ITaxRepository taxes,
        IStockLevelRepository stock,
        IStockMovementRepository movements,
        IWarehouseRepository warehouses,
        IPosSession session,
        IClock clock,
        ILogger<UpdateProductInlineService> logger)
    {
        _uow = uow;
        _products = products;
        _prices = prices;
        _priceLists = priceLists;
        _taxes = taxes;
        _stock = stock;
        _movements = movements;
        _warehouses = warehouses;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// With every optional field null, the method still begins a transaction, loads the product and
    /// commits, so it returns Success after writing nothing.
    /// </summary>
    public async Task<Result> ExecuteAsync(UpdateProductInlineInput input, CancellationToken ct = default)
    {
        // Only strictly negative values are rejected; zero passes, and a null field skips its
        // check.
        if (input.Price is { } price && price < 0m)
        {
            return Result.Failure(Error.Validation("Fiyat negatif olamaz"));
        }

        if (input.PurchasePrice is { } purchasePrice && purchasePrice < 0m)
        {
            return Result.Failure(Error.Validation("Alış fiyatı negatif olamaz"));
        }

        if (input.ReorderLevel is { } reorder && reorder < 0m)
        {
            return Result.Failure(Error.Validation("Kritik stok negatif olamaz"));
        }

        // Protected products are refused before any lookup, so a request for them never reaches
        // the repositories.
        if (input.Id == WellKnownIds.MiscProduct)
        {
            return Result.Failure(Error.Validation("Muhtelif ürünü düzenlenemez"));
        }

        if (SystemProducts.IsSystem(input.Id))
        {
            return Result.Failure(Error.Validation("Servis ücreti / kuver sistem ürünü düzenlenemez; ayarlar ekranından yönetilir."));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var product = await _products.GetByIdAsync(input.Id, ct).ConfigureAwait(false);
            if (product is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(Error.NotFound("Ürün"));
            }

            var attrChanged = false;
            // A TaxId equal to the current one skips the lookup, so only an actual change is
            // checked against the tax repository.
            if (input.TaxId is { } taxId && taxId != product.TaxId)
            {
                var tax = await _taxes.GetByIdAsync(taxId, ct).ConfigureAwait(false);
                if (tax is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure(Error.Validation("Vergi tanımı bulunamadı"));
                }

                product.TaxId = taxId;
                attrChanged = true;
            }

            if (input.IsActive is { } isActive && isActive != product.IsActive)
            {
                product.IsActive = isActive;
                attrChanged = true;
            }

            if (input.PurchasePrice is { } pp && pp != product.LastPurchasePrice)
            {
                product.LastPurchasePrice = pp;
                attrChanged = true;
            }

            // The three attribute checks above only set this flag, so several changed attributes
            // still cost a single UpdateAsync, and none at all when nothing differs.
            if (attrChanged)
            {
                await _products.UpdateAsync(product, ct).ConfigureAwait(false);
            }

            if (input.Price is { } newPrice)
            {
                var priceList = await _priceLists.GetDefaultAsync(ct).ConfigureAwait(false);
                if (priceList is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure(Error.Validation("Varsayılan fiyat listesi bulunamadı"));
                }

                // The time is read once so that the active-price lookup and the ValidFromUtc of
                // any inserted price use the same instant.
                var now = _clock.UtcNow;
                var active = await _prices.GetActiveAsync(product.Id, priceList.Id, now, ct).ConfigureAwait(false);
                // With no price active at that instant, an open-ended price in the list's currency
                // is inserted. Otherwise the active row's amount is overwritten in place, and an
                // equal amount causes no write.
                if (active is null)
                {
                    await _prices.InsertAsync(new Price
                    {
                        ProductId = product.Id,
                        PriceListId = priceList.Id,
                        Amount = newPrice,
                        Currency = priceList.Currency,
                        ValidFromUtc = now,
                        ValidToUtc = null
                    }, ct).ConfigureAwait(false);
                }
                else if (active.Amount != newPrice)
                {
                    active.Amount = newPrice;
                    await _prices.UpdateAsync(active, ct).ConfigureAwait(false);
                }
            }

            // The default warehouse is looked up only when stock or reorder data was sent, so a
            // missing warehouse fails only those requests.
            if (input.StockQuantity is not null || input.ReorderLevel is not null)
            {
                var wh = await _warehouses.GetDefaultAsync(ct).ConfigureAwait(false);
                if (wh is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure(Error.Validation("Varsayılan depo bulunamadı"));
                }

                var branchId = _session.BranchId;

                // The input is an absolute target, turned into a delta. For example, a target of
                // 12 over a current 7 gives +5, a target of 3 gives -4, and with no level row
                // current is 0, so the delta equals the target.
                if (input.StockQuantity is { } target)
                {
                    var level = await _stock.GetForUpdateAsync(branchId, product.Id, wh.Id, ct).ConfigureAwait(false);
                    var current = level?.Quantity ?? 0m;
                    var delta = target - current;

                    // A zero delta writes no movement and skips the recompute, leaving both the
                    // movement log and the level untouched.
                    if (delta != 0m)
                    {
                        // When the session has no user, CreatedBy and UpdatedBy fall back to
                        // Guid.Empty.
                        await _movements.InsertAsync(new StockMovement
                        {
                            BranchId = branchId,
                            ProductId = product.Id,
                            WarehouseId = wh.Id,
                            Type = StockMovementType.Adjustment,
                            Quantity = delta,
                            RefDocumentType = RefDocumentType.Adjustment,
                            OccurredAtUtc = _clock.UtcNow,
                            CreatedBy = _session.UserId ?? Guid.Empty,
                            UpdatedBy = _session.UserId ?? Guid.Empty
                        }, ct).ConfigureAwait(false);

                        await _stock.RecomputeAsync(branchId, product.Id, wh.Id, ct).ConfigureAwait(false);
                    }
                }

                if (input.ReorderLevel is { } reorderLevel)
                {
                    // The reorder level is written separately from the quantity, and the session's
                    // nullable UserId is passed through unchanged.
                    await _stock.UpsertReorderLevelAsync(branchId, product.Id, wh.Id, reorderLevel, _session.UserId, ct).ConfigureAwait(false);
                }
            }

            // The log line runs only after the commit returns, so it never records an update that
            // failed to commit.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Ürün satır içi güncellendi: {Id}", product.Id);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ürün satır içi güncellenirken hata: {Id}", input.Id);
            // CancellationToken.None lets the rollback run even when the exception came from ct
            // being cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }
}
