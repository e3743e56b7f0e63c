using Pellenex.Domain.Parties;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Besides payment CRUD, this answers the customer statement and the net balance before a cutoff.
/// The two reads bound their ranges differently: inclusive at both ends versus an exclusive upper
/// bound.
/// </summary>
public interface ICustomerPaymentRepository : IRepository<CustomerPayment>
{
    // sp_RAPOR_MUSTERI_EKSTRE — union over sales/returns (customer-credit sales only), approved
    // payments, manual adjustments, and closed credit-sale collections; every per-movement row is
    // already signed (INCLUDE_IN_PARTY_BALANCE sales only; NET_AMOUNT matches the register). Range is
    // inclusive both ends, applied per branch of this query.
    Task<IReadOnlyList<CustomerStatementRow>> ListStatementRowsAsync(
        Guid customerId, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default);

    // sp_RAPOR_HESAP_DOKUMU — net branches of a document with an exclusive upper bound (<); a null
    // upper bound means "no upper bound" (CreatedAt < '9999-12-31' in the original SP).
    Task<decimal> GetNetMovementAsync(Guid customerId, DateTime? beforeUtc, CancellationToken ct = default);
}
