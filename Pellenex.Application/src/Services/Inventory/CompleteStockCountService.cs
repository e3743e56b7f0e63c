/*
 * Completes an open stock count by turning each line's difference from the system quantity into
 * one Adjustment movement, all in a single transaction. ExecuteAsync locks the count, rejects a
 * missing, non-Open or empty count, then walks the lines in ProductId order. For each line it
 * locks the stock level, inserts the signed difference as a movement and recomputes the level. It
 * then marks the count Completed and commits, returning how many lines were adjusted or skipped
 * and the summed positive and negative differences.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>
/// Sayımı tamamlar ve sistem ile sayılan arasındaki farkı <c>Adjustment</c>
/// stok hareketleriyle uygular (<c>Open</c> → <c>Completed</c>).
/// Her fark için kilitli <c>StockLevel</c> okunur (sistem miktarı), tek bir
/// <c>Adjustment</c> hareketi eklenir ve seviye yeniden hesaplanır;
/// sayım belgesi
/// <c>Completed</c> + <c>CompletedAtUtc</c> olarak işaretlenir ve her şey
/// tek bir transaction'da commit edilir.
/// </summary>
public sealed class CompleteStockCountService
{
    private readonly IUnitOfWork _uow;
    private readonly IStockCountRepository _counts;
    private readonly IStockCountItemRepository _items;
    private readonly IProductRepository _products;
    private readonly IStockLevelRepository _levels;
    private readonly IStockMovementRepository _movements;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<CompleteStockCountService> _logger;

    public CompleteStockCountService(
        IUnitOfWork uow,
        IStockCountRepository counts,
        IStockCountItemRepository items,
        IProductRepository products,
        IStockLevelRepository levels,
        IStockMovementRepository movements,
        IPosSession session,
        IClock clock,
        ILogger<CompleteStockCountService> logger)
    {
        _uow       = uow;
        _counts    = counts;
        _items     = items;
        _products  = products;
        _levels    = levels;
        _movements = movements;
        _session   = session;
        _clock     = clock;
        _logger    = logger;
    }

    public async Task<Result<StockCountResultDto>> ExecuteAsync(
        Guid countId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct);
        try
        {
            // Row lock on the count document keeps a parallel cancel or second completion out
            // until commit.
            var count = await _counts.GetForUpdateAsync(countId, ct);
            if (count is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<StockCountResultDto>(Error.NotFound("Stok sayımı"));
            }
            if (count.Status != StockCountStatus.Open)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<StockCountResultDto>(Error.Validation("Sayım açık değil"));
            }

            var lines = await _items.ListByCountAsync(countId, ct);
            // A count with no lines is rejected rather than being closed as Completed with nothing
            // applied.
            if (lines.Count == 0)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<StockCountResultDto>(
                    Error.Validation("Sayımda kalem yok"));
            }

            // Tallies for the result: adjusted counts lines that produced a movement, skipped
            // counts lines whose product is missing, and positive and negative sum the signed
            // differences.
            var adjusted     = 0;
            var skipped      = 0;
            var positive     = 0m;
            var negative     = 0m;

            // Going through products in ProductId order takes the stock-level row locks in a fixed
            // order, so two transactions touching the same products do not wait on each other in
            // opposite order.
            foreach (var item in lines.OrderBy(x => x.ProductId))
            {
                var product = await _products.GetByIdAsync(item.ProductId, ct);
                // A missing product is counted as skipped and gets no movement, but the count is
                // still completed.
                if (product is null) { skipped++; continue; }

                // Sistem miktarı satır kilitli okunur.
                var level = await _levels.GetForUpdateAsync(
                    count.BranchId, item.ProductId, count.WarehouseId, ct);
                // No stock level row means the system quantity is taken as zero, so the whole
                // counted amount becomes the difference.
                var systemQty = level?.Quantity ?? 0m;
                // Example: counted 8 against a system quantity of 10 gives a delta of -2, which is
                // stored as a negative Adjustment movement.
                var delta     = item.CountedQty - systemQty;
                // Lines that match the system are neither adjusted nor skipped, so they appear in
                // no tally.
                if (delta == 0m) continue; // sayım = sistem, hareket gereksiz

                // Fark hareketi eklenir ve seviye yeniden hesaplanır.
                await _movements.InsertAsync(new StockMovement
                {
                    BranchId        = count.BranchId,
                    ProductId       = item.ProductId,
                    WarehouseId     = count.WarehouseId,
                    Type            = StockMovementType.Adjustment,
                    Quantity        = delta,
                    UnitCost        = null,
                    RefDocumentType = RefDocumentType.Adjustment,
                    RefDocumentId   = count.Id,
                    OccurredAtUtc   = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc),
                    Note            = $"Sayım {count.Code}",
                    CreatedBy       = _session.UserId ?? Guid.Empty,
                    UpdatedBy       = _session.UserId ?? Guid.Empty,
                }, ct);

                // Recompute runs after the insert so the level reflects the movement just added in
                // this same transaction.
                await _levels.RecomputeAsync(count.BranchId, item.ProductId, count.WarehouseId, ct);

                adjusted++;
                // negative accumulates negative numbers; deltas of -2 and -3 leave it at -5.
                if (delta > 0) positive += delta; else negative += delta;
            }

            // Sayım belgesi kapanır.
            count.Status         = StockCountStatus.Completed;
            // SpecifyKind marks the clock value as UTC before it is stored.
            count.CompletedAtUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            count.UpdatedBy      = _session.UserId ?? Guid.Empty;
            await _counts.UpdateAsync(count, ct);

            // Movements, recomputed levels and the closed count are committed together; any
            // exception before this point rolls all of them back.
            await _uow.CommitAsync(ct);
            return Result.Success(new StockCountResultDto(adjusted, positive, negative, skipped));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok sayımı tamamlanamadı: {CountId}", countId);
            // CancellationToken.None lets the rollback run even when the caller's token caused the
            // failure.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<StockCountResultDto>(Error.UnexpectedGeneric());
        }
    }
}
