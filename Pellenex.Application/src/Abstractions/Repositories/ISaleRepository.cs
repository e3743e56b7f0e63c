/*
 * Declares sale document storage with row locking and lookup by number. It also lists sales by
 * cash session and open sales with a table, and gives open-table summaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن سند فروش (<see cref="IRepository{TEntity}"/>).</summary>
public interface ISaleRepository : IRepository<Sale>
{
    /// <summary>
    /// Returns a nullable sale, so callers must handle a missing id before changing it.
    /// </summary>
    Task<Sale?> LockForUpdateAsync(Guid id, CancellationToken ct = default);
    Task<Sale?> GetByNumberAsync(string number, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> ListBySessionAsync(Guid cashSessionId, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> ListOpenWithTableAsync(CancellationToken ct = default);
    /// <summary>
    /// A nullable result means a table can have no open sale.
    /// </summary>
    Task<Sale?> FindOpenByTableAsync(Guid tableId, CancellationToken ct = default);
    Task<IReadOnlyList<OpenTableSummary>> ListOpenTableSummariesAsync(CancellationToken ct = default);
}
