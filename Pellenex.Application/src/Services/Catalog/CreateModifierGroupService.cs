/*
 * Reads modifier groups and their options inside a unit of work and turns them into view records.
 * The list path loads every group and filters by activity in memory. It then fetches options for
 * the remaining group ids in one batch, and ToView picks each group's own options out of that
 * shared batch. Both reads begin a ReadCommitted transaction and roll it back in a finally block,
 * so nothing is committed.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

public sealed record ModifierGroupView(
    Guid Id, string Name, int MinSelect, int MaxSelect, bool IsPortion, bool IsActive, int SortOrder,
    IReadOnlyList<ModifierOptionView> Options, bool PriceIsPercent = false);

public sealed record ModifierOptionInput(
    Guid? Id, string Name, decimal PriceDelta, bool IsDefault = false, bool IsActive = true, int SortOrder = 0);

public sealed record ModifierGroupInput(
    string Name, int MinSelect, int MaxSelect, bool IsPortion, bool IsActive, int SortOrder,
    IReadOnlyList<ModifierOptionInput> Options, bool PriceIsPercent = false);

internal static class ModifierGroupViews
{
    /// <summary>
    /// Options are matched by GroupId, so one batch covering many groups can be passed for each
    /// group. They are sorted by SortOrder, then by name using the current culture, so two options
    /// with SortOrder 0 appear alphabetically.
    /// </summary>
    public static ModifierGroupView ToView(ModifierGroup g, IEnumerable<ModifierOption> options, bool activeOnly)
        => new(
            g.Id, g.Name, g.MinSelect, g.MaxSelect, g.IsPortion, g.IsActive, g.SortOrder,
            options.Where(o => o.GroupId == g.Id && (!activeOnly || o.IsActive))
                .OrderBy(o => o.SortOrder).ThenBy(o => o.Name, StringComparer.CurrentCulture)
                .Select(o => new ModifierOptionView(o.Id, o.Name, o.PriceDelta, o.IsDefault, o.IsActive, o.SortOrder))
                .ToList(),
            g.PriceIsPercent);
}

/// <summary>Lists modifier groups with their options, optionally restricted to active rows.</summary>
public sealed class ListModifierGroupsService
{
    private readonly IUnitOfWork _uow;
    private readonly IModifierGroupRepository _groups;
    private readonly IModifierOptionRepository _options;

    public ListModifierGroupsService(IUnitOfWork uow, IModifierGroupRepository groups, IModifierOptionRepository options)
    {
        _uow = uow; _groups = groups; _options = options;
    }

    /// <summary>
    /// When activeOnly is true, inactive groups are dropped, and ToView also drops inactive options
    /// of the groups that remain.
    /// </summary>
    public async Task<Result<IReadOnlyList<ModifierGroupView>>> ExecuteAsync(bool activeOnly, CancellationToken ct = default)
    {
        // The rollback in finally ends this transaction on success, on failure and on an exception
        // alike.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = (await _groups.ListAsync(ct).ConfigureAwait(false))
                .Where(g => !activeOnly || g.IsActive).ToList();
            var opts = await _options.ListByGroupIdsAsync(all.Select(g => g.Id).ToList(), ct).ConfigureAwait(false);

            return Result.Success<IReadOnlyList<ModifierGroupView>>(
                all.Select(g => ModifierGroupViews.ToView(g, opts, activeOnly)).ToList());
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    public async Task<Result<ModifierGroupView>> GetAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var g = await _groups.GetByIdAsync(id, ct).ConfigureAwait(false);
            // A missing group becomes a NotFound failure result rather than an exception, and the
            // rollback still runs.
            if (g is null) return Result.Failure<ModifierGroupView>(Error.NotFound("Seçenek grubu"));
            var opts = await _options.ListByGroupIdsAsync(new[] { id }, ct).ConfigureAwait(false);
            // Passing false keeps inactive options, so a single-group read always shows all of the
            // group's options.
            return Result.Success(ModifierGroupViews.ToView(g, opts, false));
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }
}
