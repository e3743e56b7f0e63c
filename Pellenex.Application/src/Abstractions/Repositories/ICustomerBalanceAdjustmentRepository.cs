using Pellenex.Domain.Parties;

namespace Pellenex.Application.Abstractions.Repositories;

// Append-only balance adjustment log (manager-only write;
// no update/delete operations to preserve the audit trail).
public interface ICustomerBalanceAdjustmentRepository
{
    /// <summary>
    /// Nullable result, so callers must handle an id with no stored adjustment.
    /// </summary>
    Task<CustomerBalanceAdjustment?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task InsertAsync(CustomerBalanceAdjustment adjustment, CancellationToken ct = default);
}
