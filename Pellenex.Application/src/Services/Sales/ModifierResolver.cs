/*
 * Checks the modifier options chosen on each cart line against the product's active modifier
 * groups and works out the price effect of those options. ResolveAsync loads the product-to-group
 * links, the groups and the options in bulk, and builds lookup dictionaries from them. Each line
 * then goes through three steps in order: structural validation, branch delta overrides, and
 * percent conversion. The static helpers are used after resolution. ApplyPrices adds the deltas to
 * the unit prices, and Stamp, Snapshots and KitchenText write the result onto sale records and
 * kitchen text.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Sepetteki satırların modifier seçimlerini ürünün bağlı grupları ile çözümler ve güvenilmez
/// istemciye HİÇ inanılmaz: gönderilen seçenekler sunucuda yeniden doğrulanır (grup aktif mi,
/// seçenek aktif mi, seçenek o üründeki bir gruba mı ait, seçim kuralları tam olarak karşılanıyor mu)
/// ve delta yalnızca sunucudaki MODIFIER FİYATINDAN okunur — client ASLA fiyat göndermez.
/// </summary>
public sealed class ModifierResolver
{
    private readonly IProductModifierGroupRepository _links;
    private readonly IModifierGroupRepository _groups;
    private readonly IModifierOptionRepository _options;
    /// <summary>
    /// These three dependencies are optional and are all null when the three-argument constructor
    /// is used; branch overrides are applied only when all three are present.
    /// </summary>
    private readonly IBranchMenuOverrideRepository? _branchOverrides;
    private readonly IPosSession? _session;
    private readonly IClock? _clock;

    /// <summary>
    /// This constructor turns off branch delta overrides by passing null for the branch repository,
    /// session and clock.
    /// </summary>
    public ModifierResolver(
        IProductModifierGroupRepository links,
        IModifierGroupRepository groups,
        IModifierOptionRepository options)
        : this(links, groups, options, branchOverrides: null, session: null, clock: null)
    {
    }

    public ModifierResolver(
        IProductModifierGroupRepository links,
        IModifierGroupRepository groups,
        IModifierOptionRepository options,
        IBranchMenuOverrideRepository? branchOverrides,
        IPosSession? session,
        IClock? clock)
    {
        _links = links;
        _groups = groups;
        _options = options;
        _branchOverrides = branchOverrides;
        _session = session;
        _clock = clock;
    }

    /// <param name="lines">Doğrulanacak sepet satırları (ModifierOptionIds opsiyonel — null = seçim yok).</param>
    /// <returns>Satır indeksiyle hizalı çözümlenmiş modifier'lar; yapısal hatalarda Result.Failure.</returns>
    public async Task<Result<IReadOnlyList<ResolvedLineModifiers>>> ResolveAsync(
        IReadOnlyList<CartLineDto> lines,
        CancellationToken ct = default)
    {
        // Products are de-duplicated so each product id is queried once. An empty cart skips the
        // repository call entirely.
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        IReadOnlyList<ProductModifierGroup> links = productIds.Count == 0
            ? Array.Empty<ProductModifierGroup>()
            : await _links.ListByProductIdsAsync(productIds, ct).ConfigureAwait(false);

        var hasSelections = lines.Any(l => l.ModifierOptionIds is { Count: > 0 });
        // The shortcut is taken only when no line has links and no line has selections. If there
        // are selections but no links, the code continues so that ResolveLine can reject them as
        // not bound.
        if (links.Count == 0 && !hasSelections)
        {
            return Result.Success<IReadOnlyList<ResolvedLineModifiers>>(
                lines.Select(_ => ResolvedLineModifiers.None).ToList());
        }

        var groupIds = links.Select(l => l.GroupId).Distinct().ToList();
        var groups = await _groups.ListByIdsAsync(groupIds, ct).ConfigureAwait(false);
        // Inactive groups are dropped here, so their options are never loaded and their links are
        // filtered out below. Any selection in such a group therefore fails as not bound.
        var groupsById = groups.Where(g => g.IsActive).ToDictionary(g => g.Id);

        var options = await _options.ListByGroupIdsAsync(groupsById.Keys.ToList(), ct).ConfigureAwait(false);
        var optionsById = options.ToDictionary(o => o.Id);

        var linksByProduct = links
            .Where(l => groupsById.ContainsKey(l.GroupId))
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderBy(l => l.SortOrder).ToList());

        // Şube fiyat düzeltmesi (delta-only): yalnızca seçenek PriceDelta'sı override'lanır — grup yapısı/seçim
        // kuralları bu kümeden okunmaz. Çözümleyici bağımlılıkları yoksa veya seçim yoksa delta'lara dokunulmaz.
        IReadOnlyDictionary<(Guid ProductId, Guid OptionId), decimal> branchDeltas =
            _branchOverrides is not null && _session is not null && _clock is not null && hasSelections
                ? await _branchOverrides
                    .GetOptionDeltaOverridesAsync(_session.BranchId, productIds, _clock.UtcNow, ct)
                    .ConfigureAwait(false)
                : new Dictionary<(Guid, Guid), decimal>();

        var resolved = new List<ResolvedLineModifiers>(lines.Count);
        foreach (var line in lines)
        {
            // The steps run in a fixed order. Branch overrides replace the raw delta first, and
            // only then are percent groups converted. So a branch value in a percent group is read
            // as a percent, not as an amount.
            var structural = ResolveLine(line, linksByProduct, groupsById, optionsById);
            if (structural.IsFailure)
            {
                // The first invalid line fails the whole cart and no partial list is returned.
                return Result.Failure<IReadOnlyList<ResolvedLineModifiers>>(structural.Error);
            }
            var withBranch = ApplyBranchDeltas(line.ProductId, structural.Value, branchDeltas);
            resolved.Add(ApplyPercentGroups(line.UnitPrice, withBranch, groupsById));
        }

        return Result.Success<IReadOnlyList<ResolvedLineModifiers>>(resolved);
    }

    /// <summary>
    /// «Yüzdelik» grup (<see cref="ModifierGroup.PriceIsPercent"/>): bu grupların seçenek delta'sı birim fiyatın
    /// yüzdesi olarak hesaplanır ve MidpointRounding.AwayFromZero ile 2 ondalığa yuvarlanır.
    /// Yüzdelik olmayan gruplar olduğu gibi kalır; yüzdelik grup yoksa aynı örnek döndürülür.
    /// </summary>
    private static ResolvedLineModifiers ApplyPercentGroups(
        decimal baseUnitPrice,
        ResolvedLineModifiers resolved,
        IReadOnlyDictionary<Guid, ModifierGroup> groupsById)
    {
        // Conversion uses the line's UnitPrice before any modifier is added. For example, a price
        // of 40 and a delta of 12.5 in a percent group becomes 40 × 12.5 / 100 = 5.00.
        if (!resolved.HasModifiers)
        {
            return resolved;
        }

        var hasPercent = resolved.Modifiers.Any(m =>
            groupsById.TryGetValue(m.GroupId, out var g) && g.PriceIsPercent);
        if (!hasPercent)
        {
            return resolved;
        }

        var updated = new List<ResolvedModifier>(resolved.Modifiers.Count);
        foreach (var modifier in resolved.Modifiers)
        {
            if (!groupsById.TryGetValue(modifier.GroupId, out var group) || !group.PriceIsPercent)
            {
                updated.Add(modifier);
                continue;
            }

            // Rounding is away from zero at two decimals. For example, 12.35 × 10 / 100 = 1.235
            // becomes 1.24, and 33.33 × 10 / 100 = 3.333 becomes 3.33.
            var newDelta = Math.Round(baseUnitPrice * modifier.PriceDelta / 100m, 2, MidpointRounding.AwayFromZero);
            updated.Add(modifier with { PriceDelta = newDelta });
        }

        // DeltaTotal is recomputed from the converted deltas. The Signature is kept unchanged
        // because it depends only on option ids.
        return resolved with { Modifiers = updated, DeltaTotal = updated.Sum(m => m.PriceDelta) };
    }

    private static ResolvedLineModifiers ApplyBranchDeltas(
        Guid productId,
        ResolvedLineModifiers resolved,
        IReadOnlyDictionary<(Guid ProductId, Guid OptionId), decimal> deltas)
    {
        if (deltas.Count == 0 || !resolved.HasModifiers)
        {
            return resolved;
        }

        var updated = new List<ResolvedModifier>(resolved.Modifiers.Count);
        foreach (var modifier in resolved.Modifiers)
        {
            // Overrides are keyed by both product and option, so the same option can have a
            // different price on different products. Options with no override keep their catalog
            // delta.
            updated.Add(deltas.TryGetValue((productId, modifier.OptionId), out var newDelta)
                ? modifier with { PriceDelta = newDelta }
                : modifier);
        }

        return resolved with { Modifiers = updated, DeltaTotal = updated.Sum(m => m.PriceDelta) };
    }

    private static Result<ResolvedLineModifiers> ResolveLine(
        CartLineDto line,
        IReadOnlyDictionary<Guid, List<ProductModifierGroup>> linksByProduct,
        IReadOnlyDictionary<Guid, ModifierGroup> groupsById,
        IReadOnlyDictionary<Guid, ModifierOption> optionsById)
    {
        var optionIds = line.ModifierOptionIds ?? Array.Empty<Guid>();
        // A product with no active links gets an empty list. Any option selected on it will then
        // fail the binding check.
        var productLinks = linksByProduct.TryGetValue(line.ProductId, out var found) ? found : new List<ProductModifierGroup>();

        if (productLinks.Count == 0 && optionIds.Count == 0)
        {
            return Result.Success(ResolvedLineModifiers.None);
        }

        // Duplicate option ids are rejected. For example, [A, A] has 1 distinct id against a count
        // of 2.
        if (optionIds.Distinct().Count() != optionIds.Count)
        {
            return Result.Failure<ResolvedLineModifiers>(Error.Validation(
                $"{line.ProductName}: aynı seçenek birden fazla seçilemez."));
        }

        // Ürünün kendi grup bağlarını SortOrder'a göre ata (malzeme sırası).
        var boundOrder = productLinks
            .Select((link, index) => (link.GroupId, index))
            .ToDictionary(x => x.GroupId, x => x.index);

        // 1) Seçilen her option geçerli mi? (bağlı grubun parçası + aktif)
        var chosen = new List<(ModifierGroup Group, ModifierOption Option)>(optionIds.Count);
        foreach (var id in optionIds)
        {
            // The option passes only if it was loaded and its group is bound to this product.
            // Options are loaded only for active groups, so this also rejects options from
            // inactive groups and from groups linked only to other products.
            if (!optionsById.TryGetValue(id, out var option) || !boundOrder.ContainsKey(option.GroupId))
            {
                return Result.Failure<ResolvedLineModifiers>(Error.Validation(
                    $"{line.ProductName}: seçilen seçenek bu ürüne bağlı değil."));
            }

            if (!option.IsActive)
            {
                return Result.Failure<ResolvedLineModifiers>(Error.Validation(
                    $"{line.ProductName}: '{option.Name}' seçeneği şu an kullanılamıyor."));
            }

            // The indexer cannot miss here, because boundOrder holds only group ids that are
            // present in groupsById.
            chosen.Add((groupsById[option.GroupId], option));
        }

        // 2) Her bağlı grubun seçim kuralları (min/max) — ürününkiler, tam olarak doğrulanır; kombo satırları
        // (ComboKey) asgariye tutulmaz: misafirin seçimi kombonun kendi seçimleridir.
        foreach (var link in productLinks)
        {
            var group = groupsById[link.GroupId];
            var count = chosen.Count(c => c.Group.Id == group.Id);
            // Combo lines skip only the minimum check. The maximum check below still applies to
            // them.
            if (count < group.MinSelect && line.ComboKey is null)
            {
                return Result.Failure<ResolvedLineModifiers>(Error.Validation(
                    $"{group.Name}: en az {group.MinSelect} seçim zorunlu"));
            }

            if (count > group.MaxSelect)
            {
                return Result.Failure<ResolvedLineModifiers>(Error.Validation(
                    $"{group.Name}: en fazla {group.MaxSelect} seçim yapılabilir"));
            }
        }

        // Portion groups come first, then the product's group order, then option SortOrder, then
        // option name in ordinal order as a tie-breaker. The position in this order becomes each
        // ResolvedModifier's SortOrder.
        var modifiers = chosen
            .OrderBy(c => c.Group.IsPortion ? 0 : 1)
            .ThenBy(c => boundOrder[c.Group.Id])
            .ThenBy(c => c.Option.SortOrder)
            .ThenBy(c => c.Option.Name, StringComparer.Ordinal)
            .Select((c, index) => new ResolvedModifier(
                c.Group.Id, c.Option.Id, c.Group.Name, c.Option.Name,
                c.Option.PriceDelta, c.Group.IsPortion, index))
            .ToList();

        // A product whose groups allow zero selections and has none chosen still ends up as None
        // here.
        if (modifiers.Count == 0)
        {
            return Result.Success(ResolvedLineModifiers.None);
        }

        return Result.Success(new ResolvedLineModifiers(
            modifiers,
            modifiers.Sum(m => m.PriceDelta),
            Signature(line.ProductId, optionIds)));
    }

    /// <summary>Merge/split imzası — ProductId+sıralı seçenek-id'leri (ad değişimini de yakalar).</summary>
    public static string Signature(Guid productId, IEnumerable<Guid> optionIds) =>
        $"{productId:D}|{string.Join(",", optionIds.Select(o => o.ToString("D")).OrderBy(s => s, StringComparer.Ordinal))}";

    /// <summary>Çözümlenmiş delta'ları sepet satırı birim fiyatına uygular (modifier'sız satırlar aynı örnek kalır).</summary>
    public static Result<IReadOnlyList<CartLineDto>> ApplyPrices(
        IReadOnlyList<CartLineDto> lines, IReadOnlyList<ResolvedLineModifiers> resolved)
    {
        // resolved must line up index by index with lines, as ResolveAsync returns it. Lines
        // without modifiers are passed through as the same instance.
        var result = new List<CartLineDto>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var mods = resolved[i];
            if (!mods.HasModifiers)
            {
                result.Add(line);
                continue;
            }

            // For example, 40 plus deltas of 5 and −2 gives 43. A final price of exactly zero is
            // allowed; a negative one fails the whole list.
            var finalPrice = line.UnitPrice + mods.DeltaTotal;
            if (finalPrice < 0m)
            {
                return Result.Failure<IReadOnlyList<CartLineDto>>(Error.Validation(
                    $"{line.ProductName}: seçeneklerle birim fiyat sıfırın altına düşemez."));
            }

            result.Add(line with { UnitPrice = finalPrice });
        }

        return Result.Success<IReadOnlyList<CartLineDto>>(result);
    }

    /// <summary>SaleItem üzerine taban fiyatı ve modifier imzasını damgalar.</summary>
    public static void Stamp(SaleItem item, CartLineDto baseLine, ResolvedLineModifiers mods)
    {
        // Items without modifiers are left untouched, so their BaseUnitPrice and ModifierSignature
        // stay as they were.
        if (!mods.HasModifiers)
        {
            return;
        }

        // The price is copied from baseLine as given. Passing the line as it was before
        // ApplyPrices therefore records the price without modifiers.
        item.BaseUnitPrice = baseLine.UnitPrice;
        item.ModifierSignature = mods.Signature;
    }

    /// <summary>Çözümlenmiş modifier'ları SaleItemModifier snapshot kayıtlarına çevirir.</summary>
    public static IEnumerable<SaleItemModifier> Snapshots(Guid saleItemId, ResolvedLineModifiers mods) =>
        mods.Modifiers.Select(m => new SaleItemModifier
        {
            SaleItemId = saleItemId,
            GroupId = m.GroupId,
            OptionId = m.OptionId,
            GroupNameSnapshot = m.GroupName,
            OptionNameSnapshot = m.OptionName,
            PriceDelta = m.PriceDelta,
            IsPortion = m.IsPortion,
            SortOrder = m.SortOrder,
        });

    /// <summary>Mutfağa giden satır metni: portion olanlar malzeme listesinin BAŞINDA.</summary>
    public static string? KitchenText(IEnumerable<SaleItemModifier> modifiers)
    {
        // Portion snapshots come first, then the rest by stored SortOrder. For example, "Large,
        // Extra cheese".
        var ordered = modifiers
            .OrderBy(m => m.IsPortion ? 0 : 1)
            .ThenBy(m => m.SortOrder)
            .Select(m => m.OptionNameSnapshot)
            .ToList();

        // Null instead of an empty string when there are no modifiers.
        return ordered.Count == 0 ? null : string.Join(", ", ordered);
    }
}
