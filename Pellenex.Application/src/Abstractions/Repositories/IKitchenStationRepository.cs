using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

// Full CRUD over kitchen stations: List/Get/Create/Update/Delete (soft).
public interface IKitchenStationRepository : IRepository<KitchenStation>
{
    Task<IReadOnlyList<KitchenStation>> ListByBranchAsync(Guid branchId, bool activeOnly,
        CancellationToken ct = default);

    // A station resolved by id is looked up under its OWN BranchId.
    Task<KitchenStation?> GetForBranchAsync(Guid id, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Clears the default flag on every other station of the branch, so at most one stays default.
    /// </summary>
    Task ClearDefaultExceptAsync(Guid branchId, Guid? stationId, CancellationToken ct = default);
    Task<int> SoftDeleteWithRulesAsync(Guid id, Guid branchId, CancellationToken ct = default);
}
