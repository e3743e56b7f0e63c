/*
 * Saves the counted quantity for one product in a stock count, either updating its existing item
 * or inserting a new one. Inside a ReadCommitted transaction it loads the count, requires it to be
 * Open and the product to exist, and only then writes. A new item takes its expected quantity from
 * the current stock level. Each rejection rolls back before returning, and any exception is logged
 * and turned into a generic failure.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>
/// Bir stok sayımındaki tek bir ürünün (varsa mevcut, yoksa yeni) sayılan miktarını
/// kaydeden idempotent upsert contract'ı.
/// </summary>
/// <remarks>
/// Yalnızca açık sayımlar güncellenebilir. Sapma saklanmaz: okuma sırasında beklenen ve
/// sayılan miktardan hesaplanır.
/// </remarks>
public sealed class UpsertStockCountItemService
{
    private readonly IUnitOfWork _uow;

    private readonly IStockCountRepository _counts;

    private readonly IStockCountItemRepository _items;

    private readonly IProductRepository _products;

    private readonly IStockLevelRepository _levels;

    private readonly IPosSession _session;

    private readonly IClock _clock;

    private readonly ILogger<UpsertStockCountItemService> _logger;

    public UpsertStockCountItemService(
        IUnitOfWork uow,
        IStockCountRepository counts,
        IStockCountItemRepository items,
        IProductRepository products,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<UpsertStockCountItemService> logger)
    {
        _uow = uow;
        _counts = counts;
        _items = items;
        _products = products;
        _levels = levels;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Verilen ürünün mevcut satırını <paramref name="countedQty"/> ile günceller; yoksa
    /// beklenen miktarı o anki <c>StockLevel</c>'dan alarak (satır yoksa 0) yeni satır ekler.
    /// </summary>
    public async Task<Result<bool>> ExecuteAsync(
        Guid countId,
        Guid productId,
        decimal countedQty,
        CancellationToken ct = default)
    {
        // Negative counts are rejected before a transaction opens; zero is accepted.
        if (countedQty < 0)
        {
            return Result.Failure<bool>(Error.Validation("Sayılan miktar negatif olamaz"));
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);

        try
        {
            // Nothing is written unless the count exists and is Open.
            var count = await _counts.GetForUpdateAsync(countId, ct);

            if (count is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<bool>(Error.NotFound("Stok sayımı"));
            }

            if (count.Status != StockCountStatus.Open)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<bool>(Error.Validation("Sayım açık değil"));
            }

            var product = await _products.GetByIdAsync(productId, ct);

            if (product is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<bool>(Error.NotFound("Ürün"));
            }

            // Looking up the item by count and product lets a repeated call update the same item
            // instead of adding a second one; sending the same quantity twice leaves the same
            // state.
            var existing = await _items.GetByCountAndProductAsync(countId, productId, ct);

            if (existing is null)
            {
                // The expected quantity is taken only when the item is created: with a stock level
                // of 12 and a count of 10 the item stores 12 and 10, and a later call with 11
                // keeps 12 as expected.
                var level = await _levels.GetAsync(count.BranchId, productId, count.WarehouseId, ct);

                var added = new StockCountItem
                {
                    StockCountId = countId,
                    ProductId = productId,
                    ProductNameSnapshot = product.Name,
                    ExpectedQty = level?.Quantity ?? 0m,
                    CountedQty = countedQty,
                    CreatedBy = _session.UserId ?? Guid.Empty,
                    UpdatedBy = _session.UserId ?? Guid.Empty
                };

                await _items.InsertAsync(added, ct);
            }
            else
            {
                existing.CountedQty = countedQty;
                existing.UpdatedBy = _session.UserId ?? Guid.Empty;

                await _items.UpdateAsync(existing, ct);
            }

            // The true value carries no extra information; success alone means the item was
            // written.
            await _uow.CommitAsync(ct);

            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Stok sayım kalemi kaydedilemedi: {CountId}/{ProductId}",
                countId,
                productId);

            // Rollback uses CancellationToken.None so the transaction still ends even if the
            // request token has already been cancelled.
            await _uow.RollbackAsync(CancellationToken.None);

            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
