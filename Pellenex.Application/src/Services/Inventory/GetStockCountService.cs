/*
 * Loads one stock count with its item rows and maps both into a detail result. The reads run
 * inside a read-committed unit of work that is rolled back on every path, since nothing is
 * written. A missing count returns a NotFound failure, and any exception is logged and returned as
 * a generic unexpected failure instead of being rethrown.
 */
using System.Data;

using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>Stok sayım detayı (satırlar dâhil) — read.</summary>
public sealed class GetStockCountService
{
    private readonly IUnitOfWork _uow;
    private readonly IStockCountRepository _counts;
    private readonly IStockCountItemRepository _items;
    private readonly ILogger? _logger;

    public GetStockCountService(IUnitOfWork uow, IStockCountRepository counts,
        IStockCountItemRepository items, ILogger<GetStockCountService>? logger = null)
    {
        _uow = uow; _counts = counts; _items = items; _logger = logger;
    }

    public async Task<Result<StockCountDetailDto>> ExecuteAsync(Guid id,
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            StockCount? count = await _counts.GetByIdAsync(id, ct);
            if (count is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<StockCountDetailDto>(Error.NotFound("Stok sayımı"));
            }

            IReadOnlyList<StockCountItem> rows = await _items.ListByCountAsync(id, ct);
            // The rollback happens before mapping because the rows are already in memory and the
            // projection needs no database access.
            await _uow.RollbackAsync(ct);

            // The difference is counted minus expected, so expected 10 and counted 7 gives -3, and
            // counted 12 gives +2.
            var sayilmamisItem = rows.Select(x => new StockCountItemDto(
                x.Id, x.ProductId, x.ProductNameSnapshot,
                x.ExpectedQty, x.CountedQty,
                x.CountedQty - x.ExpectedQty)).ToList();

            // Stored times are only tagged as UTC, with no conversion; a null completion time
            // stays null.
            return Result.Success<StockCountDetailDto>(new StockCountDetailDto(
                count.Id, count.BranchId, count.WarehouseId,
                count.Code, count.Name, count.Status.ToString(),
                DateTime.SpecifyKind(count.StartedAtUtc, DateTimeKind.Utc),
                count.CompletedAtUtc is { } c ? DateTime.SpecifyKind(c, DateTimeKind.Utc) : null,
                count.Note,
                sayilmamisItem));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "GetStockCountService beklenmeyen hata.");
            // CancellationToken.None keeps the rollback from being skipped when the failure came
            // from a cancelled ct.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<StockCountDetailDto>(Error.UnexpectedGeneric());
        }
    }
}
