/*
 * Lists up to 100 recent stock counts for the current session's branch, each with the number of
 * its item rows. All reads share one read-committed transaction, which is rolled back at the end
 * because nothing is written. Any exception is logged and turned into a generic unexpected
 * failure.
 */
using System.Data;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>Şube stok sayım listesi — read.</summary>
public sealed class ListStockCountsService
{
    private readonly IUnitOfWork _uow;
    private readonly IStockCountRepository _counts;
    private readonly IStockCountItemRepository _items;
    private readonly IPosSession _session;
    private readonly ILogger? _logger;

    public ListStockCountsService(IUnitOfWork uow, IStockCountRepository counts,
        IStockCountItemRepository items, IPosSession session,
        ILogger<ListStockCountsService>? logger = null)
    {
        _uow = uow; _counts = counts; _items = items; _session = session; _logger = logger;
    }

    public async Task<Result<IReadOnlyList<StockCountListDto>>> ExecuteAsync(
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The branch comes from the session, not from a parameter, and 100 is the row limit
            // passed to the repository.
            IReadOnlyList<StockCount> sayimlar = await _counts.ListRecentByBranchAsync(_session.BranchId, 100, ct);
            var result = new List<StockCountListDto>(sayimlar.Count);
            foreach (StockCount count in sayimlar)
            {
                // Issues one item query per count inside the same transaction, and keeps only the
                // number of rows returned.
                IReadOnlyList<StockCountItem> sayilmamislar = await _items.ListByCountAsync(count.Id, ct);
                result.Add(new StockCountListDto(
                    count.Id, count.Code, count.Name, count.Status.ToString(),
                    DateTime.SpecifyKind(count.StartedAtUtc, DateTimeKind.Utc),
                    sayilmamislar.Count));
            }
            // The rollback comes after the loop because every item query needs the transaction to
            // stay open.
            await _uow.RollbackAsync(ct);
            return Result.Success<IReadOnlyList<StockCountListDto>>(result);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ListStockCountsService beklenmeyen hata.");
            // CancellationToken.None keeps the rollback from being skipped when ct caused the
            // failure.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<IReadOnlyList<StockCountListDto>>(Error.UnexpectedGeneric());
        }
    }
}
