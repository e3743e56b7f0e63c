/*
 * Table storage adds lookup by code and a batch layout update that receives every change in one
 * call.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

public interface ITableRepository : IRepository<Table>
{
    Task<Table?> GetByCodeAsync(string code, CancellationToken ct = default);

    Task UpdateLayoutAsync(IReadOnlyList<TableLayoutUpdate> items, CancellationToken ct = default);
}
