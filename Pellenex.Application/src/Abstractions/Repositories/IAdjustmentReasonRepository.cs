using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to the adjustment-reason registry. List reads NEVER seed — a fresh
/// tenant lists empty until an operator adds reasons in Click.
/// </summary>
public interface IAdjustmentReasonRepository : IRepository<AdjustmentReason>
{
    /// <summary>The active reason with this (kind, code), or null.</summary>
    Task<AdjustmentReason?> FindActiveAsync(
        string kind, string code, CancellationToken ct = default);

    /// <summary>Active reasons of one kind, ordered by code.</summary>
    Task<IReadOnlyList<AdjustmentReason>> ListActiveAsync(
        string kind, CancellationToken ct = default);
}
