using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Settings;

namespace Pellenex.Integrations.Mikro.Customers;

/// <summary>
/// Satışı Mikro cari koduna çözer. Kayıtlı müşteri yoksa ya da eşleşme bulunamazsa
/// <paramref name="settings"/>'teki varsayılan koda döner.
/// <see cref="ResolveCustomerAsync"/>, aynı çözümlemeyi satıştan bağımsız olarak bir müşteri için yapar.
/// </summary>
public interface IMikroCariResolver
{
    /// <summary>
    /// The default code comes from settings, which may be null.
    /// </summary>
    Task<string> ResolveAsync(Sale sale, MikroSettings? settings, CancellationToken ct = default);
    /// <summary>
    /// This method takes no settings, so any fallback cannot come from a passed MikroSettings.
    /// </summary>
    Task<string> ResolveCustomerAsync(Guid customerId, CancellationToken ct = default);
}
