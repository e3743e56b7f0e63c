/*
 * Declares panel storage plus counting and clearing of the products assigned to a panel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن پنل فروش (<see cref="IRepository{TEntity}"/>).</summary>
public interface IProductPanelRepository : IRepository<ProductPanel>
{
    Task<int> CountProductsByPanelAsync(Guid panelId, CancellationToken ct = default);
    /// <summary>
    /// Clears assignments by panel id, apart from the inherited SoftDeleteAsync.
    /// </summary>
    Task ClearPanelAssignmentsAsync(Guid panelId, CancellationToken ct = default);
}
