using Pellenex.Domain.Loyalty;

namespace Pellenex.Application.Abstractions.Repositories;

// IsDeleted=1 rows must never count as active. GetActiveAsync returns null
// when no active row exists.
public interface ILoyaltyProgramRepository
{
    Task<LoyaltyProgram?> GetActiveAsync(Guid branchId, CancellationToken ct = default);
    /// <summary>
    /// branchId is nullable here, unlike in GetActiveAsync, so a program scoped to no branch can be
    /// read for update.
    /// </summary>
    Task<LoyaltyProgram?> GetByScopeAsync(Guid? branchId, CancellationToken ct = default);
    Task InsertAsync(LoyaltyProgram program, CancellationToken ct = default);
    Task UpdateAsync(LoyaltyProgram program, CancellationToken ct = default);
}
