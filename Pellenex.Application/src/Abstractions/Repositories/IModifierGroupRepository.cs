/*
 * Adds to the generic ModifierGroup repository a batch lookup of groups by a collection of ids.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IModifierGroupRepository : IRepository<ModifierGroup>
{
    Task<IReadOnlyList<ModifierGroup>> ListByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
}
