using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="Category"/> tenant rows. <see cref="CountActiveProductsByCategoryAsync"/>
/// guards catalog-lazy-load-overhaul-spec reconciliation's delete path: a
/// category referenced by any currently-active product can't be soft-deleted.
/// </summary>
public interface ICategoryRepository : IRepository<Category>
{
    /// <summary>
    /// Count of currently-active (status=1) product rows referencing this
    /// category — the one unordered query CategoryHandler.Delete needs to
    /// refuse a delete that would orphan sellable items.
    /// </summary>
    Task<int> CountActiveProductsByCategoryAsync(Guid categoryId, CancellationToken ct = default);
}
