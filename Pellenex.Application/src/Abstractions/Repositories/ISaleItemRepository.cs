/*
 * Declares sale line storage with listing per sale, locking per sale, and moving lines between
 * sales.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن ردیف فروش (<see cref="IRepository{TEntity}"/>).</summary>
public interface ISaleItemRepository : IRepository<SaleItem>
{
    Task<IReadOnlyList<SaleItem>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
    Task LockBySaleAsync(Guid saleId, CancellationToken ct = default);
    /// <summary>
    /// The caller supplies the starting line number used for the moved lines in the target sale.
    /// </summary>
    Task MoveItemsToSaleAsync(Guid sourceSaleId, Guid targetSaleId, int startLineNumber, CancellationToken ct = default);
}
