using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

// Board reads are lock-free, but the individual KitchenTicket transition
// rows take an explicit (UPDLOCK) — LockForUpdateAsync.
public interface IKitchenTicketRepository : IRepository<KitchenTicket>
{
    /// <summary>
    /// Take this lock before a status transition. Board reads stay lock-free.
    /// </summary>
    Task<KitchenTicket?> LockForUpdateAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<KitchenTicket>> ListOpenAsync(string? station, CancellationToken ct = default);
    Task<IReadOnlyList<KitchenTicket>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
}
