/*
 * Adds to the generic ModifierOption repository a batch read of options for several groups at
 * once.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IModifierOptionRepository : IRepository<ModifierOption>
{
    Task<IReadOnlyList<ModifierOption>> ListByGroupIdsAsync(IReadOnlyCollection<Guid> groupIds, CancellationToken ct = default);
}
