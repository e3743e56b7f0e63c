namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Raw access to the per-branch menu overlay (migration 23). Reads are under
/// normal timeout discipline; writes always pass their own timeout from the
/// caller's session. Bools cross this layer, never the boundary enum —
/// callers own the 0/1 mapping.
/// </summary>
public interface IBranchMenuOverrideRepository
{
    /// <summary>Price overrides of one (branch, product), parent + each option row.</summary>
    Task<IReadOnlyList<BranchPriceOverrideRow>> ListPriceOverridesAsync(
        Guid branchId, Guid productId, CancellationToken ct = default);

    /// <summary>True when a non-deleted, active close row exists.</summary>
    Task<bool> IsClosedAsync(Guid branchId, Guid productId, CancellationToken ct = default);

    /// <summary>
    /// Insert-or-update the (product[, option]) price row up from its
    /// soft-deleted dormant state (a re-scheduled/re-priced row reuses its
    /// own id, matching <c>BranchPriceOverride.Id</c>'s own doc comment).
    /// </summary>
    Task UpsertPriceOverrideAsync(Guid branchId, Guid productId, Guid? modifierOptionId,
        decimal price, DateTime validFromUtc, DateTime? validToUtc, Guid? userId,
        CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes the matching (product[, option]) row; true when one was
    /// found-and-removed, false when there was nothing to remove.
    /// </summary>
    Task<bool> DeletePriceOverrideAsync(Guid branchId, Guid productId,
        Guid? modifierOptionId, Guid? userId, CancellationToken ct = default);

    /// <summary>Upsert the close row for (branch, product) to the given closed state.</summary>
    Task SetClosedAsync(Guid branchId, Guid productId, bool closed, Guid? userId,
        CancellationToken ct = default);

    /// <summary>
    /// Active, currently-valid OPTION-row price deltas (restoran_fiyat_artisi,
    /// branch-overlaid) for the given products at <paramref name="atUtc"/> —
    /// keyed (parentProductId, optionProductId). Parent-product (non-option)
    /// rows are never in this map (no caller reads them here — only the option
    /// catalog-merge path needs the per-option delta).
    /// </summary>
    Task<IReadOnlyDictionary<(Guid ParentId, Guid OptionId), decimal>> GetOptionDeltaOverridesAsync(
        Guid branchId, IReadOnlyCollection<Guid> productIds, DateTime atUtc,
        CancellationToken ct = default);
}
