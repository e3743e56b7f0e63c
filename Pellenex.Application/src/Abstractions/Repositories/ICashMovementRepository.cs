using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to cash movements bound to a session.
/// </summary>
public interface ICashMovementRepository : IRepository<CashMovement>
{
    /// <summary>All movements of one session, oldest first.</summary>
    Task<IReadOnlyList<CashMovement>> ListBySessionAsync(Guid cashSessionId, CancellationToken ct = default);
}
