/*
 * Adds a fixed set of kitchen stations to the session's branch, and for the cafe template also two
 * modifier groups with their options, inserting only the entries not already present. The template
 * name is normalized first. Existing stations and groups are then read inside a read-committed
 * unit of work, and each missing plan becomes a descriptive action. A dry run, or an empty action
 * list, rolls back and only reports the actions; otherwise stations are inserted, then groups with
 * their options, and everything is committed. Any exception rolls back before being rethrown.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Setup;

/// <summary>
/// Yeni bir iş koluna (kafe / restoran) başlarken aksaklıkları önlemek için tek tuşla
/// tipik mutfak istasyonlarını ve yaygın modifier gruplarını (süt / boyut) bu restorana ekler.
/// Idempotent: zaten var olan (aynı kod ya da ad) kayıtlara dokunmaz, sadece eksikleri ekler.
/// ÖNEMLİ: modifier grubu ürünlere otomatik atanmaz (etkisiz veri olmasın diye).
/// </summary>
public sealed class ApplyRestaurantTemplateService
{
    /// <summary>
    /// Accepted template names; input is trimmed and compared case-insensitively, so " cafe "
    /// resolves to Cafe and anything else fails validation.
    /// </summary>
    public const string Cafe = "Cafe";
    public const string Restaurant = "Restaurant";

    private static readonly IReadOnlyList<StationPlan> CafeStations =
    [
        new("BAR", "Bar")
    ];

    private static readonly IReadOnlyList<StationPlan> RestaurantStations =
    [
        new("SICAK", "Sıcak"),
        new("SOGUK", "Soğuk"),
        new("BAR", "Bar")
    ];

    /// <summary>
    /// The milk group has MinSelect 0 and MaxSelect 1, so it is optional; the portion group has
    /// MinSelect 1 and MaxSelect 1, so it is required, and it is flagged as a portion group.
    /// </summary>
    private static readonly IReadOnlyList<GroupPlan> CafeGroups =
    [
        new("Süt seçimi", 0, 1, false,
        [
            new("Normal", 0m, true),
            new("Laktozsuz", 10m, false),
            new("Yulaf", 15m, false)
        ]),
        new("Porsiyon", 1, 1, true,
        [
            new("Küçük", 0m, false),
            new("Orta", 0m, true),
            new("Büyük", 0m, false)
        ])
    ];

    private readonly IUnitOfWork _uow;
    private readonly IKitchenStationRepository _stations;
    private readonly IModifierGroupRepository _groups;
    private readonly IModifierOptionRepository _options;
    /// <summary>
    /// Supplies BranchId, which scopes station reads and inserts, and UserId, which fills the
    /// CreatedBy and UpdatedBy fields.
    /// </summary>
    private readonly IPosSession _session;

    public ApplyRestaurantTemplateService(
        IUnitOfWork uow,
        IKitchenStationRepository stations,
        IModifierGroupRepository groups,
        IModifierOptionRepository options,
        IPosSession session)
    {
        _uow = uow;
        _stations = stations;
        _groups = groups;
        _options = options;
        _session = session;
    }

    public async Task<Result<TemplateApplyResult>> ExecuteAsync(
        string template, bool dryRun, CancellationToken ct = default)
    {
        string normalized;
        if (string.Equals(template?.Trim(), Cafe, StringComparison.OrdinalIgnoreCase)) normalized = Cafe;
        else if (string.Equals(template?.Trim(), Restaurant, StringComparison.OrdinalIgnoreCase)) normalized = Restaurant;
        else return Result.Failure<TemplateApplyResult>(Error.Validation("Şablon 'Cafe' ya da 'Restaurant' olmalı."));

        var stationPlans = normalized == Cafe ? CafeStations : RestaurantStations;
        // The restaurant template gets an empty group plan, which also skips the group query
        // below.
        var groupPlans = normalized == Cafe ? CafeGroups : [];

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existingStations = await _stations.ListByBranchAsync(_session.BranchId, activeOnly: true, ct)
                .ConfigureAwait(false);
            var existingGroups = groupPlans.Count == 0
                ? []
                : await _groups.ListAsync(ct).ConfigureAwait(false);

            // A station plan counts as present if any listed station matches either its code or
            // its name, so a renamed station with code BAR still blocks a new BAR.
            var missingStations = stationPlans
                .Where(p => !existingStations.Any(s => SameText(s.Code, p.Code) || SameText(s.Name, p.Name)))
                .ToList();
            // Soft-deleted groups are ignored when matching, so a deleted "Porsiyon" group does
            // not stop a new one from being added.
            var missingGroups = groupPlans
                .Where(p => !existingGroups.Any(g => !g.IsDeleted && SameText(g.Name, p.Name)))
                .ToList();

            var actions = new List<TemplateAction>();
            actions.AddRange(missingStations.Select(p => new TemplateAction(
                "station", p.Name, $"Hazırlık istasyonu eklenecek (kod {p.Code}).")));
            actions.AddRange(missingGroups.Select(p => new TemplateAction(
                "modifierGroup", p.Name,
                (p.MinSelect == 0 ? "İsteğe bağlı" : "Zorunlu") + " seçenek grubu: "
                + string.Join(", ", p.Options.Select(o => o.PriceDelta > 0m
                    ? $"{o.Name} {MenuPriceListRenderer.FormatDelta(o.PriceDelta)}"
                    : o.Name)) + " (ürünlere atanmaz).")));

            // Nothing has been written yet, so rolling back just closes the transaction opened
            // above while still returning the planned actions.
            if (dryRun || actions.Count == 0)
            {
                // Hiçbir şey yazmadık — geri al.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(new TemplateApplyResult(normalized, dryRun, actions,
                    actions.Count == 0 ? "Yapılacak bir şey yok." : $"{actions.Count} öğe eklenecek."));
            }

            // Only the first inserted station becomes default, and only when no active default
            // exists; hasDefault flips after the first pass.
            var hasDefault = existingStations.Any(s => s.IsDefault && s.IsActive);
            // New stations continue after the current highest sort order in steps of 10. For
            // example, an existing maximum of 30 yields 40, 50 and 60, and no existing stations
            // yields 10, 20 and 30.
            var sortOrder = existingStations.Count == 0 ? 0 : existingStations.Max(s => s.SortOrder);
            foreach (var plan in missingStations)
            {
                sortOrder += 10;
                var station = new KitchenStation
                {
                    Id = Guid.NewGuid(),
                    BranchId = _session.BranchId,
                    Code = plan.Code,
                    Name = plan.Name,
                    IsDefault = !hasDefault,
                    IsActive = true,
                    SortOrder = sortOrder,
                    CreatedBy = _session.UserId,
                    UpdatedBy = _session.UserId
                };
                hasDefault = true;
                await _stations.InsertAsync(station, ct).ConfigureAwait(false);
            }

            var groupSort = existingGroups.Count == 0 ? 0 : existingGroups.Max(g => g.SortOrder);
            foreach (var plan in missingGroups)
            {
                var input = new ModifierGroupInput(
                    plan.Name, plan.MinSelect, plan.MaxSelect, plan.IsPortion, IsActive: true,
                    SortOrder: groupSort + 10,
                    Options: plan.Options.Select((o, i) => new ModifierOptionInput(
                        Id: null, Name: o.Name, PriceDelta: o.PriceDelta,
                        IsDefault: o.IsDefault, IsActive: true, SortOrder: i + 1)).ToList());
                // The group is checked with the same validation used by
                // UpsertModifierGroupService. On failure, the rollback also discards stations
                // already inserted in this call.
                var invalid = UpsertModifierGroupService.Validate(input);
                if (invalid is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<TemplateApplyResult>(invalid);
                }

                // Incremented only after validation passes, so the stored SortOrder equals the
                // groupSort + 10 that was validated.
                groupSort += 10;
                var group = new ModifierGroup
                {
                    Id = Guid.NewGuid(),
                    Name = plan.Name,
                    MinSelect = plan.MinSelect,
                    MaxSelect = plan.MaxSelect,
                    IsPortion = plan.IsPortion,
                    IsActive = true,
                    SortOrder = groupSort,
                    CreatedBy = _session.UserId,
                    UpdatedBy = _session.UserId
                };
                await _groups.InsertAsync(group, ct).ConfigureAwait(false);

                // Options are numbered 1, 2, 3 in plan order, matching the i + 1 sort orders that
                // were validated above.
                var order = 0;
                foreach (var o in plan.Options)
                {
                    var option = new ModifierOption
                    {
                        Id = Guid.NewGuid(), GroupId = group.Id, Name = o.Name,
                        PriceDelta = o.PriceDelta, IsDefault = o.IsDefault, IsActive = true, SortOrder = ++order,
                        CreatedBy = _session.UserId, UpdatedBy = _session.UserId
                    };
                    await _options.InsertAsync(option, ct).ConfigureAwait(false);
                }
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new TemplateApplyResult(normalized, dryRun, actions,
                $"{actions.Count} öğe eklendi."));
        }
        catch
        {
            // Uses CancellationToken.None so the rollback is still attempted when the failure came
            // from cancelling ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Both values are trimmed and compared ignoring case under the invariant culture; two nulls
    /// compare equal, and null never equals a non-null string.
    /// </summary>
    private static bool SameText(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.InvariantCultureIgnoreCase);

    private sealed record StationPlan(string Code, string Name);

    private sealed record OptionPlan(string Name, decimal PriceDelta, bool IsDefault);

    private sealed record GroupPlan(
        string Name, int MinSelect, int MaxSelect, bool IsPortion, IReadOnlyList<OptionPlan> Options);
}
