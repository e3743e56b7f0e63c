using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="ComboGroup"/> tenant rows — restoran combo-set
/// (paket) steps (spec 4.1), mirroring the existing restoran-menü 1/0/2
/// group shape. Ordered by Sira, then Ad.
/// </summary>
public interface IComboGroupRepository : IRepository<ComboGroup>
{
    /// <summary>Active combo groups of the given products, ordered by Sira then Ad.</summary>
    Task<IReadOnlyList<ComboGroup>> ListByProductIdsAsync(
        IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);
}
