using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;

namespace Pellenex.Integrations.Mikro.Customers;

/// <summary>
/// Satışın carisini Mikro cari koduna çözümler: müşterinin kendi dış kodu varsa o kullanılır,
/// yoksa Mikro'da daha önce oluşturulmuş cari kaydına bakılır; hiçbiri yoksa Perakende carisine düşülür.
/// </summary>
public sealed class DefaultMikroCariResolver : IMikroCariResolver
{
    private readonly ICustomerRepository _customers;
    private readonly MikroStore _store;

    public DefaultMikroCariResolver(ICustomerRepository customers, MikroStore store)
    {
        _customers = customers;
        _store = store;
    }

    public async Task<string?> ResolveAsync(Sale sale, MikroSettings settings, CancellationToken ct = default)
    {
        // Falls back to the walk-in account when the sale has no customer or the customer yields
        // no code.
        if (sale.CustomerId is { } customerId &&
            await ResolveCustomerAsync(customerId, ct).ConfigureAwait(false) is { } code)
            return code;
        return settings.PerakendeCariKodu;
    }

    public async Task<string?> ResolveCustomerAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
        if (customer is null) return null;
        
        // A whitespace-only external code counts as missing, and a real one is trimmed.
        if (!string.IsNullOrWhiteSpace(customer.ExternalCode)) 
            return customer.ExternalCode.Trim();

        // Mikro tarafında bu müşteri daha önce oluşturulduysa onu kullanmaya devam et
        var local = await _store.GetCariInfoAsync(customerId, ct).ConfigureAwait(false);
        // Only a record in state "created" counts. Any other state returns null, so the sale goes
        // to the walk-in account.
        return local is { State: "created" } ? local.CariKod : null;
    }
}
