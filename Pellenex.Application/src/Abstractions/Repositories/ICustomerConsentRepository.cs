using Pellenex.Domain.Loyalty;

namespace Pellenex.Application.Abstractions.Repositories;

// Append-only data-consent log (KVKK). The current consent per (customer,
// purpose) is simply the latest row by (GrantedAtUtc, Id). Not soft-deletable; rows are corrected
// with a new row rather than updated or removed.
public interface ICustomerConsentRepository
{
    Task InsertAsync(CustomerConsent consent, CancellationToken ct = default);
    Task<IReadOnlyList<CustomerConsent>> ListByCustomerAsync(Guid customerId, CancellationToken ct = default);
    /// <summary>
    /// Picks the latest row by (GrantedAtUtc, Id), so Id breaks the tie between two rows granted at
    /// the same instant. Null when the customer has no row for that purpose.
    /// </summary>
    Task<CustomerConsent?> GetCurrentAsync(Guid customerId, string purpose, CancellationToken ct = default);
}
