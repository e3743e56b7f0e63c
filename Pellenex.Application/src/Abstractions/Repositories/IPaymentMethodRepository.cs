using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// The ref-count below guards method deletion. Zero means no non-deleted payment uses the method.
/// </summary>
public interface IPaymentMethodRepository : IRepository<PaymentMethodDef>
{
    /// <summary>sp_SATIS_ODEME_TUR_SIL ref-count: how many non-deleted Payments reference this method.</summary>
    Task<int> CountPaymentsByMethodAsync(Guid methodId, CancellationToken ct = default);
}
