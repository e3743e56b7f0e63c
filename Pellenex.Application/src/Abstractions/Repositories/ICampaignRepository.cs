using Pellenex.Domain.Loyalty;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Cross-tenant campaign access (campaigns are assignable across
/// all tenants, not branch-scoped like money records). Raw access only — the
/// use cases own validity and the audit write.
/// </summary>
public interface ICampaignRepository
{
    /// <summary>
    /// Cross-tenant, so the lookup is not narrowed to the current tenant or branch.
    /// </summary>
    Task<Campaign?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>Non-deleted campaigns, newest first.</summary>
    Task<IReadOnlyList<Campaign>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// No validation or audit happens here; the calling use case owns both.
    /// </summary>
    Task InsertAsync(Campaign campaign, CancellationToken ct = default);
    Task UpdateAsync(Campaign campaign, CancellationToken ct = default);
}
