using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="ComboOption"/> tenant rows — one combo-set step's
/// component choice (spec 4.1; generic inheritance + real FKs, 13:6bb9287).
/// Ordered by Sira, then Ad.
/// </summary>
public interface IComboOptionRepository : IRepository<ComboOption>
{
    /// <summary>Active combo options of the given groups, ordered by Sira then Ad.</summary>
    Task<IReadOnlyList<ComboOption>> ListByGroupIdsAsync(
        IReadOnlyCollection<Guid> groupIds, CancellationToken ct = default);
}
