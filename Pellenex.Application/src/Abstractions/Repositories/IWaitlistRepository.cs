/*
 * Declares waitlist storage: insert, compare-and-swap update, a locked read of the domain entry,
 * plain row reads, and a paired list and erase of personal data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Reservations;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IWaitlistRepository
{
    Task InsertAsync(WaitlistEntry entry, CancellationToken ct = default);

    /// <summary>CAS güncellemesi — <c>row_version</c> WHERE'de. Etki 0 → eşzamanlı değiştirildi.</summary>
    Task UpdateAsync(WaitlistEntry entry, CancellationToken ct = default);

    Task<WaitlistEntry?> LockForUpdateAsync(Guid id, CancellationToken ct = default);
    Task<WaitlistRow?> GetRowAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<WaitlistRow>> ListWaitingAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Returns at most limit ids for the given cutoff, and callers erase each one through
    /// ErasePiiAsync, whose bool result must be checked.
    /// </summary>
    Task<IReadOnlyList<Guid>> ListPiiExpiredAsync(DateTime cutoffUtc, int limit, CancellationToken ct = default);
    Task<bool> ErasePiiAsync(Guid id, DateTime nowUtc, Guid? actorUserId, CancellationToken ct = default);
}
