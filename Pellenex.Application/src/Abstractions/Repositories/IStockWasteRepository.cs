/*
 * Declares storage for stock waste entries: read one by id, insert a new one, and list rows for a
 * UTC window.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IStockWasteRepository
{
    Task<StockWasteEntry?> GetAsync(Guid id, CancellationToken ct = default);
    Task InsertAsync(StockWasteEntry entry, CancellationToken ct = default);

    Task<IReadOnlyList<StockWasteListRow>> ListAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
