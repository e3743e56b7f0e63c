using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to the staff approval ledger. Raw access only — the use cases own
/// validity, the single-use decision and the audit write, and the consume
/// runs inside their transaction.
/// </summary>
public interface IActionApprovalRepository : IRepository<ActionApproval>
{
    /// <summary>
    /// Atomically consumes a valid token in one UPDATE, so two terminals
    /// racing the same override approve it exactly once. Null when the token
    /// is unknown, revoked, expired, bound to another sale, or not granting
    /// <paramref name="capability"/> — the take never happens, so a bad token
    /// can never be revoked by waving it around.
    /// </summary>
    Task<ActionApproval?> ConsumeAsync(
        string token, string capability, Guid? saleId, Guid actorUserId,
        DateTime nowUtc, CancellationToken ct = default);
}
