/*
 * Turns a barcode into a local catalog product inside one read-committed unit of work and returns
 * the product's list item. A barcode already on file short-circuits to the existing product.
 * Otherwise the reference record and the default price list must exist, and so must the default
 * warehouse when stock is given, or the work is rolled back with a failure result. Product, price
 * and primary barcode rows share one freshly generated id, and an optional stock quantity is
 * reached through an adjustment movement followed by a recompute. Any exception is logged, rolled
 * back and reported as a generic unexpected failure.
 */
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Microsoft.Extensions.Logging;
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Referans ürün kataloğundaki bir ürünü aktif şubenin ürün kataloğunda
/// gerçekleştirir.
///
/// Akış: barkod zaten yerelde kayıtlıysa, referans okumaya gidilmeden
/// mevcut ürün döner. Değilse referans kayıt okunur, girdideki
/// fiyat/vergi/birim/kategori/stok değerleriyle birlikte yerele yazılır.
/// Referansın resmi (varsa) yeni ürünün resmi olarak kopyalanır.
/// </summary>
public sealed class MaterializeReferenceProductService(
    IUnitOfWork unitOfWork,
    IReferenceProductRepository references,
    IReferenceImageStore referenceImages,
    IProductImageStore productImages,
    IProductRepository products,
    IBarcodeRepository barcodes,
    IPriceRepository prices,
    IPriceListRepository priceLists,
    IStockLevelRepository stock,
    IStockMovementRepository movements,
    IWarehouseRepository warehouses,
    IClock clock,
    IPosSession session,
    ILogger<MaterializeReferenceProductService> logger)
{
    public async Task<Result<ProductListItem>> ExecuteAsync(
        MaterializeReferenceProductInput input, CancellationToken ct = default)
    {
        // A null barcode becomes empty, so null, empty and whitespace-only input all fail
        // validation before any transaction is opened.
        var barcode = (input.Barcode ?? string.Empty).Trim();
        if (barcode.Length == 0)
        {
            return Result.Failure<ProductListItem>(Error.Validation("Barkod zorunlu"));
        }

        var now = clock.UtcNow;
        // From here every return path commits or rolls back, and the catch below handles thrown
        // errors.
        await unitOfWork.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Local önce: aynı barkodlu ürün varsa referansa gitme.
            var localCode = await barcodes.GetByCodeAsync(barcode, ct).ConfigureAwait(false);
            if (localCode is not null)
            {
                var existingItem = await products.GetListItemByIdAsync(localCode.ProductId, ct: ct).ConfigureAwait(false);
                // Nothing has been written at this point, so committing only closes the
                // transaction; a barcode whose product list item is not found still returns
                // NotFound.
                await unitOfWork.CommitAsync(ct).ConfigureAwait(false);
                return existingItem is null
                    ? Result.Failure<ProductListItem>(Error.NotFound("Ürün"))
                    : Result.Success(existingItem);
            }

            var reference = await references.GetByBarcodeAsync(barcode, ct).ConfigureAwait(false);
            if (reference is null)
            {
                await unitOfWork.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ProductListItem>(Error.NotFound("Referans ürün"));
            }

            var priceList = await priceLists.GetDefaultAsync(ct).ConfigureAwait(false);
            if (priceList is null)
            {
                await unitOfWork.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ProductListItem>(Error.Validation("Varsayılan fiyat listesi bulunamadı"));
            }

            // The id is generated up front so the image can be stored under it before the product
            // row exists.
            var productId = Guid.NewGuid();
            var hasImage = false;
            if (reference.HasImage)
            {
                // Image copy failures are only logged as warnings; the product is still created,
                // with hasImage false and ImageVersion 0.
                try
                {
                    var image = await referenceImages.OpenAsync(barcode, ct).ConfigureAwait(false);
                    if (image is not null)
                    {
                        // Item1 of the returned tuple is the stream, disposed when this block
                        // ends; it is saved with the fixed content type image/jpeg.
                        await using var streamScope = image.Value.Item1;
                        await productImages.SaveAsync(productId, streamScope, "image/jpeg", ct).ConfigureAwait(false);
                        hasImage = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Referans resmi kopyalanamadı: {Barcode}", barcode);
                }
            }

            // The barcode doubles as the SKU, and the reference brand is stored as the
            // description.
            await products.InsertAsync(new Domain.Catalog.Product
            {
                Id = productId,
                Sku = barcode,
                Name = reference.Name,
                Description = reference.Brand,
                CategoryId = input.CategoryId,
                UnitId = input.UnitId,
                TaxId = input.TaxId,
                IsActive = true,
                ImageVersion = hasImage ? 1 : 0,
            }, ct).ConfigureAwait(false);

            // The price takes the default list's currency and is valid from the time captured
            // before the transaction began.
            await prices.InsertAsync(new Price
            {
                ProductId = productId,
                PriceListId = priceList.Id,
                Amount = input.Price,
                Currency = priceList.Currency,
                ValidFromUtc = now,
            }, ct).ConfigureAwait(false);

            await barcodes.InsertAsync(new Domain.Catalog.Barcode
            {
                ProductId = productId,
                Code = barcode,
                PackQuantity = 1,
                IsPrimary = true,
            }, ct).ConfigureAwait(false);

            // A null stock quantity leaves stock untouched; a missing default warehouse rolls back
            // the product, price and barcode rows already inserted.
            if (input.StockQuantity.HasValue)
            {
                var warehouse = await warehouses.GetDefaultAsync(ct).ConfigureAwait(false);
                if (warehouse is null)
                {
                    await unitOfWork.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ProductListItem>(Error.Validation("Varsayılan depo bulunamadı"));
                }
                var branchId = session.BranchId;
                var current = await stock.GetForUpdateAsync(branchId, productId, warehouse.Id, ct).ConfigureAwait(false);
                // Delta is the target minus the current quantity, e.g. target 12 with no stock row
                // (current taken as 0) gives a +12 adjustment, while target 0 gives delta 0 and no
                // movement.
                var delta = input.StockQuantity.Value - (current?.Quantity ?? 0);
                if (delta != 0)
                {
                    await movements.InsertAsync(new StockMovement
                    {
                        BranchId = branchId,
                        ProductId = productId,
                        WarehouseId = warehouse.Id,
                        Type = StockMovementType.Adjustment,
                        Quantity = delta,
                        RefDocumentType = RefDocumentType.None,
                        OccurredAtUtc = clock.UtcNow,
                    }, ct).ConfigureAwait(false);
                    // Recompute follows the movement insert, so it runs with the new adjustment
                    // already in place.
                    await stock.RecomputeAsync(branchId, productId, warehouse.Id, ct).ConfigureAwait(false);
                }
            }

            // The list item is read inside the transaction before commit; if it cannot be read,
            // the commit still happens and an Unexpected failure is returned although the product
            // was created.
            var item = await products.GetListItemByIdAsync(productId, ct: ct).ConfigureAwait(false);
            await unitOfWork.CommitAsync(ct).ConfigureAwait(false);
            logger.LogInformation("Referans ürün gerçekleştirildi: {Name} ({Barcode})", reference.Name, barcode);
            return item is null
                ? Result.Failure<ProductListItem>(Error.Unexpected("Ürün oluşturuldu ama okunamadı"))
                : Result.Success(item);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Referans ürün gerçekleştirilirken hata: {Barcode}", barcode);
            // CancellationToken.None lets the rollback proceed even when the failure came from
            // cancelling ct.
            await unitOfWork.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ProductListItem>(Error.UnexpectedGeneric());
        }
    }
}

/// <summary>Referans ürünü gerçekleştirme girdileri.</summary>
public sealed record MaterializeReferenceProductInput(
    string Barcode,
    decimal Price,
    Guid UnitId,
    Guid TaxId,
    Guid? CategoryId,
    decimal? StockQuantity);
