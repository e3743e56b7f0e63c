/*
 * Warehouse storage adds a read of the default warehouse, which may return null.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IWarehouseRepository : IRepository<Warehouse>
{
    Task<Warehouse?> GetDefaultAsync(CancellationToken ct = default);
}
