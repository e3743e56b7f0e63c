using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to the split-bill aggregates (BillGroup and its items, and
/// PaymentAllocation). No inheritance from <see cref="IRepository{TEntity}"/>
/// — saleitem-equivalent generic CRUD isn't useful here; callers need
/// scoped list/insert/soft-delete directly.
/// </summary>
public interface IBillGroupRepository
{
    /// <summary>Active (non-deleted) groups of a sale, ordered by CreatedAt.</summary>
    Task<IReadOnlyList<BillGroup>> ListGroupsBySaleAsync(
        Guid saleId, bool forUpdate, CancellationToken ct = default);

    /// <summary>Active (non-deleted, not fully-voided) group items of a sale.</summary>
    Task<IReadOnlyList<BillGroupItem>> ListItemsBySaleAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>Active (non-deleted) payment allocations of a sale.</summary>
    Task<IReadOnlyList<PaymentAllocation>> ListPaymentAllocationsBySaleAsync(
        Guid saleId, CancellationToken ct = default);

    Task InsertGroupAsync(BillGroup group, CancellationToken ct = default);
    Task UpdateGroupAsync(BillGroup group, CancellationToken ct = default);
    /// <summary>
    /// Soft delete: the rows stay stored but drop out of the List reads, which return only
    /// non-deleted rows. actorUserId is nullable, matching ICurrentUser.UserId before sign-in.
    /// </summary>
    Task SoftDeleteGroupsAsync(
        IReadOnlyCollection<Guid> groupIds, Guid? actorUserId, CancellationToken ct = default);

    Task InsertItemAsync(BillGroupItem item, CancellationToken ct = default);
    /// <summary>
    /// This is separate from SoftDeleteGroupsAsync; nothing in this interface ties item deletes to
    /// group deletes.
    /// </summary>
    Task SoftDeleteItemsAsync(
        IReadOnlyCollection<Guid> itemIds, Guid? actorUserId, CancellationToken ct = default);

    Task InsertPaymentAllocationAsync(PaymentAllocation allocation, CancellationToken ct = default);
    Task SoftDeletePaymentAllocationsAsync(
        IReadOnlyCollection<Guid> allocationIds, Guid? actorUserId, CancellationToken ct = default);
}
