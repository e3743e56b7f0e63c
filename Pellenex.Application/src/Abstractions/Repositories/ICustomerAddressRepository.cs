using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to the customer_address rows (delivery addresses).
/// Raw access only — the sales module owns the rules: at most one
/// default per customer, lists are default-first, and removal is a soft
/// delete.
/// </summary>
public interface ICustomerAddressRepository : IRepository<CustomerAddress>
{
    /// <summary>Active addresses of a customer, default first.</summary>
    Task<IReadOnlyList<CustomerAddress>> ListByCustomerAsync(
        Guid customerId, CancellationToken ct = default);

    /// <summary>Clears the default flag of every active address of the
    /// customer except <paramref name="exceptId"/> (null clears all) —
    /// keeps the at-most-one-default invariant.</summary>
    Task ClearDefaultAsync(
        Guid customerId, Guid? exceptId, CancellationToken ct = default);
}
