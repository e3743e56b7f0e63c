/*
 * Declares storage for modifier options applied to sale lines. They can be read in batch by sale
 * item ids or for a whole sale.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن گزینه‌های افزودنی روی ردیف فروش (<see cref="IRepository{TEntity}"/>).</summary>
public interface ISaleItemModifierRepository : IRepository<SaleItemModifier>
{
    /// <summary>
    /// Taking a collection lets the modifiers for many lines load in one call.
    /// </summary>
    Task<IReadOnlyList<SaleItemModifier>> ListBySaleItemIdsAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default);
    Task<IReadOnlyList<SaleItemModifier>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
}
