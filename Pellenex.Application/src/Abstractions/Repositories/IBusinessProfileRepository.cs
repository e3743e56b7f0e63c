namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Access to the single-row business profile (tenant panel).</summary>
public interface IBusinessProfileRepository
{
    /// <summary>
    /// Null until the single profile row exists; after that, call UpdateAsync instead of
    /// InsertAsync.
    /// </summary>
    Task<BusinessProfileRow?> GetAsync(CancellationToken ct = default);
    Task InsertAsync(BusinessProfileRow row, CancellationToken ct = default);
    Task UpdateAsync(BusinessProfileRow row, CancellationToken ct = default);
}
