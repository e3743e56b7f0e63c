using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Settings;

namespace Pellenex.Integrations.Mikro.Customers;

/// <summary>
/// Satışı Mikro'daki carisine çözümleyen katman; kod bulunmadığında Perakende carisine düşülür.
/// </summary>
public interface IMikroCariResolver
{
    /// <summary>
    /// Falls back to the walk-in account code, which can itself be null if that setting is unset.
    /// </summary>
    Task<string?> ResolveAsync(Sale sale, MikroSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Cihaz ayarlarından bağımsız, bir müşteri için Mikro cari kodu.
    /// </summary>
    Task<string?> ResolveCustomerAsync(Guid customerId, CancellationToken ct = default);
}
