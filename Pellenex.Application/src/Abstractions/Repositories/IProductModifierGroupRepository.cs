/*
 * Declares storage for links between products and modifier groups. It adds batch reads and
 * whole-set replacement to the generic repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن پیوندهای کالا ↔ گروه افزودنی
/// <see cref="IRepository{TEntity}"/>
/// </summary>
public interface IProductModifierGroupRepository : IRepository<ProductModifierGroup>
{
    /// <summary>
    /// Accepts a collection of product ids so links for many products come back in one call.
    /// </summary>
    Task<IReadOnlyList<ProductModifierGroup>> ListByProductIdsAsync(IReadOnlyCollection<Guid> productIds, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Takes the complete list of group ids for one product rather than adding or removing single
    /// links.
    /// </summary>
    Task ReplaceForProductAsync(Guid productId, IReadOnlyList<Guid> groupIds, System.Threading.CancellationToken ct = default);
    Task DeleteByGroupAsync(Guid groupId, System.Threading.CancellationToken ct = default);
}
