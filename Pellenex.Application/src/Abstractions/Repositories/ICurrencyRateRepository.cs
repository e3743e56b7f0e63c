using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to the multi-currency settlement rates.
/// Raw access only — the currency module owns the refund/payment onlyTRY
/// contract and the capture-time valid rate seam.
/// </summary>
public interface ICurrencyRateRepository : IRepository<CurrencyRate>
{
    /// <summary>The active rate row for this code, or null (unset = no rate).</summary>
    Task<CurrencyRate?> GetByCodeAsync(string code, CancellationToken ct = default);
}
