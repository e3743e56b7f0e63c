/*
 * Declares tip storage, adding a listing of tips per sale and a lookup of the waiter for a sale.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن سند انعام (<see cref="IRepository{TEntity}"/>).</summary>
public interface ISaleTipRepository : IRepository<SaleTip>
{
    Task<IReadOnlyList<SaleTip>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
    /// <summary>
    /// Callers must handle a null waiter id.
    /// </summary>
    Task<Guid?> FindWaiterForSaleAsync(Guid saleId, CancellationToken ct = default);
}
