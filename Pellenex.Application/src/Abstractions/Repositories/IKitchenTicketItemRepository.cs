using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

// Items are always read/written within the aggregate, but a repository
// (not direct DbSet access) gives the tests the same mock-friendly seam as the other Pellenex modules.
public interface IKitchenTicketItemRepository : IRepository<KitchenTicketItem>
{
    /// <summary>
    /// Batch form of ListByTicketAsync, loading several tickets' items in one call.
    /// </summary>
    Task<IReadOnlyList<KitchenTicketItem>> ListByTicketsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);
    Task<IReadOnlyList<KitchenTicketItem>> ListByTicketAsync(Guid ticketId, CancellationToken ct = default);
    Task<IReadOnlyList<Guid>> ListSaleItemIdsBySaleAsync(Guid saleId, CancellationToken ct = default);
}
