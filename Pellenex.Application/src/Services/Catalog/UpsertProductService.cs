/*
 * Creates or updates a product together with its retail price, barcodes and default-warehouse
 * stock, all inside one ReadCommitted unit of work. ExecuteAsync checks name and SKU first. It
 * then checks SKU, PLU and barcode uniqueness against other products, writes the product, sets the
 * price on the default price list, reconciles the barcode set, and finally posts a stock
 * adjustment or reorder level. Every failure after BeginAsync rolls back and returns a failed
 * Result instead of throwing, so nothing partial is committed. The price, barcode and stock rows
 * are keyed on product.Id, which is read after InsertAsync or UpdateAsync.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

public sealed class UpsertProductService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IPriceRepository _prices;
    private readonly IPriceListRepository _priceLists;
    private readonly IBarcodeRepository _barcodes;
    private readonly IStockLevelRepository _stock;
    private readonly IWarehouseRepository _warehouses;
    private readonly IClock _clock;
    private readonly ILogger<UpsertProductService> _logger;
    private readonly IStockMovementRepository _movements;
    /// <summary>
    /// Supplies BranchId for the stock rows and the user id recorded on stock movements and reorder
    /// levels.
    /// </summary>
    private readonly IPosSession _session;

    public UpsertProductService(
        IUnitOfWork uow,
        IProductRepository products,
        IPriceRepository prices,
        IPriceListRepository priceLists,
        IBarcodeRepository barcodes,
        IStockLevelRepository stock,
        IWarehouseRepository warehouses,
        IClock clock,
        ILogger<UpsertProductService> logger,
        IStockMovementRepository movements,
        IPosSession session)
    {
        _uow = uow;
        _products = products;
        _prices = prices;
        _priceLists = priceLists;
        _barcodes = barcodes;
        _stock = stock;
        _warehouses = warehouses;
        _clock = clock;
        _logger = logger;
        _movements = movements;
        _session = session;
    }

    /// <summary>
    /// A null input.Id creates a product, and a non-null one updates that product; on success the
    /// product id is returned. On update, a null optional input keeps the stored value. This holds
    /// for ManufacturerCode, Brand, IsWeighted, PluCode, PurchasePrice, Barcodes, StockQuantity and
    /// ReorderLevel.
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(UpsertProductInput input, CancellationToken ct = default)
    {
        // Name and SKU are checked before the transaction opens, so these early returns need no
        // rollback.
        if (string.IsNullOrWhiteSpace(input.Name))
            return Result.Failure<Guid>(Error.Validation("Ürün adı zorunlu"));
        if (string.IsNullOrWhiteSpace(input.Sku))
            return Result.Failure<Guid>(Error.Validation("SKU zorunlu"));

        var name = input.Name.Trim();
        var sku = input.Sku.Trim();
        // Captured once so the active-price lookup and a new price's ValidFromUtc use the same
        // instant.
        var now = _clock.UtcNow;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // SKU benzersizlik
            var conflict = await _products.GetBySkuAsync(sku, ct).ConfigureAwait(false);
            // A match whose Id equals input.Id is the product being edited. On create, input.Id is
            // null, so any existing product with this SKU is a conflict.
            if (conflict is not null && conflict.Id != input.Id)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Bu SKU başka bir üründe kullanılıyor"));
            }

            if (!string.IsNullOrWhiteSpace(input.PluCode))
            {
                var plu = input.PluCode.Trim();
                // The trimmed value must be exactly five ASCII digits: "01234" passes, while
                // "1234" and "12a45" fail.
                if (plu.Length != 5 || !plu.All(char.IsAsciiDigit))
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Guid>(Error.Validation("PLU 5 haneli rakam olmalı"));
                }
                var byPlu = await _products.GetByPluAsync(plu, ct).ConfigureAwait(false);
                if (byPlu is not null && byPlu.Id != input.Id)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Guid>(Error.Validation("Bu PLU başka bir üründe kullanılıyor: " + byPlu.Name));
                }
            }

            Product product;
            if (input.Id is null)
            {
                product = new Product { ImageVersion = 0 };
            }
            else
            {
                var existing = await _products.GetByIdAsync(input.Id.Value, ct).ConfigureAwait(false);
                if (existing is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Guid>(Error.NotFound("Ürün"));
                }
                product = existing;
            }

            product.Name = name;
            product.Sku = sku;
            // Description is always overwritten, so a null input clears it. ManufacturerCode and
            // Brand instead keep their value on null and clear only on blank.
            product.Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim();
            if (input.ManufacturerCode is not null)
                product.ManufacturerCode = string.IsNullOrWhiteSpace(input.ManufacturerCode) ? null : input.ManufacturerCode.Trim();
            if (input.Brand is not null)
                product.Brand = string.IsNullOrWhiteSpace(input.Brand) ? null : input.Brand.Trim();
            product.CategoryId = input.CategoryId;
            product.PanelId = input.PanelId;
            product.UnitId = input.UnitId;
            product.TaxId = input.TaxId;
            product.IsActive = input.IsActive;
            product.IsFixedPrice = input.IsFixedPrice;
            // A null IsWeighted gives false on create and keeps the stored flag on update.
            product.IsWeighted = input.IsWeighted ?? (input.Id is not null && product.IsWeighted);
            // A null PluCode keeps the stored code on update and gives null on create. A blank
            // value clears it, and any other value is stored trimmed.
            product.PluCode = input.PluCode is not null
                ? (string.IsNullOrWhiteSpace(input.PluCode) ? null : input.PluCode.Trim())
                : (input.Id is null ? null : product.PluCode);
            // Only weighted products keep a PLU: IsWeighted false with PluCode "12345" saves null,
            // even though the code passed the checks above.
            if (!product.IsWeighted) product.PluCode = null;
            product.LastPurchasePrice = input.PurchasePrice ?? (input.Id is null ? null : product.LastPurchasePrice);

            if (input.Id is null)
                await _products.InsertAsync(product, ct).ConfigureAwait(false);
            else
                await _products.UpdateAsync(product, ct).ConfigureAwait(false);

            var productId = product.Id;

            // Perakende fiyatı (default fiyat listesi)
            var priceList = await _priceLists.GetDefaultAsync(ct).ConfigureAwait(false);
            // The product has already been written at this point; the rollback undoes that write.
            if (priceList is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Varsayılan fiyat listesi bulunamadı"));
            }
            // With no price active at now, an open-ended price is inserted from now in the list's
            // currency. Otherwise the active price's amount is overwritten in place, and no new
            // validity period is opened.
            var price = await _prices.GetActiveAsync(productId, priceList.Id, now, ct).ConfigureAwait(false);
            if (price is null)
            {
                await _prices.InsertAsync(new Price
                {
                    ProductId = productId,
                    PriceListId = priceList.Id,
                    Amount = input.Price,
                    Currency = priceList.Currency,
                    ValidFromUtc = now,
                    ValidToUtc = null,
                }, ct).ConfigureAwait(false);
            }
            else
            {
                price.Amount = input.Price;
                await _prices.UpdateAsync(price, ct).ConfigureAwait(false);
            }

            // Barkodlar (gelen kume mevcut ile birebir eslesir: eksikse ekle, fazlaysa soft-delete)
            if (input.Barcodes is not null)
            {
                // Loaded once and used by both loops, so barcodes inserted below are not in this
                // list and are not soft-deleted by the second loop.
                var existingBarcodes = await _barcodes.ListByProductAsync(productId, ct).ConfigureAwait(false);
                // Null and blank entries are dropped and duplicates removed by ordinal comparison.
                // An input that filters down to empty therefore soft-deletes every existing
                // barcode, while a null Barcodes leaves them untouched.
                var inputCodes = input.Barcodes.Select(c => c?.Trim() ?? string.Empty)
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                foreach (var code in inputCodes)
                {
                    if (existingBarcodes.Any(b => b.Code == code)) continue;
                    // başkasında kayıtlı mı?
                    var clash = await _barcodes.GetByCodeAsync(code, ct).ConfigureAwait(false);
                    // Only a code registered to a different product blocks the save; a match on
                    // this same product falls through to the insert.
                    if (clash is not null && clash.ProductId != productId)
                    {
                        await _uow.RollbackAsync(ct).ConfigureAwait(false);
                        return Result.Failure<Guid>(Error.Validation($"Barkod başka üründe kayıtlı: {code}"));
                    }
                    // Added barcodes always get pack quantity 1 and are never marked primary.
                    await _barcodes.InsertAsync(new Barcode
                    {
                        ProductId = productId,
                        Code = code,
                        PackQuantity = 1m,
                        IsPrimary = false,
                    }, ct).ConfigureAwait(false);
                }
                foreach (var b in existingBarcodes)
                {
                    // Ordinal, case-sensitive match against the filtered input codes.
                    if (!inputCodes.Contains(b.Code))
                        await _barcodes.SoftDeleteAsync(b.Id, ct).ConfigureAwait(false);
                }
            }

            // Stok (varsayılan depo)
            if (input.StockQuantity is not null || input.ReorderLevel is not null)
            {
                // The default warehouse is loaded, and can fail the save, only when a stock
                // quantity or reorder level is supplied.
                var wh = await _warehouses.GetDefaultAsync(ct).ConfigureAwait(false);
                if (wh is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Guid>(Error.Validation("Varsayılan depo bulunamadı"));
                }
                var branchId = _session.BranchId;
                if (input.StockQuantity is not null)
                {
                    var lvl = await _stock.GetForUpdateAsync(branchId, productId, wh.Id, ct).ConfigureAwait(false);
                    // StockQuantity is a target, not an increment, and a missing level counts as
                    // 0. With 7 in stock, input 10 posts +3, input 4 posts -3, and input 7 posts
                    // nothing.
                    var delta = input.StockQuantity.Value - (lvl?.Quantity ?? 0m);
                    if (delta != 0)
                    {
                        await _movements.InsertAsync(new StockMovement
                        {
                            BranchId = branchId,
                            ProductId = productId,
                            WarehouseId = wh.Id,
                            Type = StockMovementType.Adjustment,
                            Quantity = delta,
                            RefDocumentType = RefDocumentType.Count,
                            OccurredAtUtc = _clock.UtcNow,
                            CreatedBy = _session.UserId ?? Guid.Empty,
                            UpdatedBy = _session.UserId ?? Guid.Empty,
                        }, ct).ConfigureAwait(false);
                        // Runs after the movement insert so the stored level reflects the new
                        // adjustment.
                        await _stock.RecomputeAsync(branchId, productId, wh.Id, ct).ConfigureAwait(false);
                    }
                }
                if (input.ReorderLevel is not null)
                    await _stock.UpsertReorderLevelAsync(
                        branchId, productId, wh.Id, input.ReorderLevel.Value, _session.UserId, ct).ConfigureAwait(false);
            }

            // Commit happens only after every step succeeds, and the success log follows it.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Ürün kaydedildi: {Name} ({Id})", name, productId);
            return Result.Success(productId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ürün kaydedilirken hata: {Name}", input.Name);
            // CancellationToken.None keeps a cancelled ct from blocking the rollback. Cancellation
            // is caught here as well and reported as the same generic failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }
}
