using Pellenex.Domain.Organization;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="Branch"/> tenant rows. Controlled-seed rows are
/// re-asserted at database init (<c>DatabaseProvisioning.SeedDefaults</c>),
/// so a missing controlled row is self-heal-first — callers degrade rather
/// than bootstrapping a new one themselves.
/// </summary>
public interface IBranchRepository : IRepository<Branch>
{
    /// <summary>The active branch with the exact code, or null.</summary>
    Task<Branch?> GetByCodeAsync(string code, CancellationToken ct = default);

    /// <summary>The active main branch, or null.</summary>
    Task<Branch?> GetDefaultAsync(CancellationToken ct = default);

    /// <summary>Active (non-soft-deleted) branches ordered by code.</summary>
    Task<IReadOnlyList<Branch>> ListActiveAsync(CancellationToken ct = default);
}
