using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

// Kitchen routing rules (product OR category → station).
public interface IKitchenRoutingRepository : IRepository<KitchenRoutingRule>
{
    // T1-03 — loads the product → category snapshot, all kitchen station ids, all ACTIVE
    // rules for the product IDs being routed, and the branch's defined runtime station keys
    // from KitchenStations in one batch. Used by the GetTicketStationsQuery handler (and the
    // sale-line validation extension) to resolve each covered product's station in memory —
    // with explicit active predicates so a soft-deleted station's rules fall through to the
    // lower tiers.
    Task<KitchenRoutingSnapshot> LoadSnapshotAsync(Guid branchId,
        IReadOnlyList<Guid> productIds, CancellationToken ct = default);

    /// <summary>
    /// Single-target lookups for one branch. LoadSnapshotAsync is the batch path for routing many
    /// products at once.
    /// </summary>
    Task<KitchenRoutingRule?> FindProductRuleAsync(Guid branchId, Guid productId,
        CancellationToken ct = default);
    Task<KitchenRoutingRule?> FindCategoryRuleAsync(Guid branchId, Guid categoryId,
        CancellationToken ct = default);
    // All ACTIVE (non-deleted) rules for a branch — used by the routing-rules management panel.
    Task<IReadOnlyList<KitchenRoutingRule>> ListRulesAsync(Guid branchId,
        CancellationToken ct = default);
    /// <summary>
    /// productId and categoryId are both nullable because a rule targets either a product or a
    /// category.
    /// </summary>
    Task<KitchenRoutingRule?> FindRuleAsync(Guid branchId, Guid? productId, Guid? categoryId,
        CancellationToken ct = default);
    /// <summary>
    /// Soft delete: the rule drops out of ListRulesAsync, which returns only non-deleted rules.
    /// </summary>
    Task SoftDeleteRuleAsync(Guid branchId, Guid? productId, Guid? categoryId,
        CancellationToken ct = default);
}
