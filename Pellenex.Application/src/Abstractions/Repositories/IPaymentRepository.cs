/*
 * Adds to the generic Payment repository a per-sale read of payments.
 */
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IPaymentRepository : IRepository<Payment>
{
    Task<IReadOnlyList<Payment>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
}
