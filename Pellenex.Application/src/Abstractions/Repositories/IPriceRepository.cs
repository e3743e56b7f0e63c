/*
 * Declares price lookups for products across several price lists. It extends the generic entity
 * repository with queries keyed by price list and product.
 */
using System;
using System.Collections.Generic;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن قیمت‌ها در فهرست‌های قیمت چندگانه
/// <see cref="IRepository{TEntity}"/>
/// </summary>
public interface IPriceRepository : IRepository<Price>
{
    /// <summary>
    /// The caller passes the moment as a UTC time. The result is nullable, so callers must handle
    /// null.
    /// </summary>
    System.Threading.Tasks.Task<Price?> GetActiveAsync(Guid productId, Guid priceListId, DateTime atUtc, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<IReadOnlyList<PriceListPrice>> ListActiveByPriceListAsync(Guid priceListId, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Works on a price list id rather than a single price id, unlike the inherited
    /// SoftDeleteAsync.
    /// </summary>
    System.Threading.Tasks.Task SoftDeleteByPriceListAsync(Guid priceListId, System.Threading.CancellationToken ct = default);
}
