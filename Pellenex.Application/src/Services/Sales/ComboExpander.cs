/*
 * Checks a cart's lines and turns each combo product line into packages at runtime. Each package
 * is a zero-priced header line followed by component lines, all sharing a newly generated combo
 * key. ExpandAsync loads the active combo groups for the cart's products in one call. If no line
 * is a combo, it returns an identity expansion. Otherwise it loads active options and all taxes
 * once and passes each combo line to ExpandLineAsync. Along with the produced lines, the result
 * records the index of the input line each one came from, and the first failure anywhere ends the
 * whole expansion.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Kombo satırını çalışma zamanında (durum saklanmadan) bileşen satırlarına açar.
/// Her kombo paketi için fiyatsız bir kombo başlık satırı ve kombo fiyatının
/// dağıtıldığı bileşen satırları üretilir; hepsi aynı kombo anahtarıyla bağlanır.
/// </summary>
public sealed class ComboExpander
{
    /// <summary>Aynı kombo satırında verilebilecek en yüksek adet.</summary>
    public const int MaxComboQuantity = 50;

    /// <summary>
    /// Only lookup calls are made through these dependencies in this class.
    /// </summary>
    private readonly IComboGroupRepository _groups;
    private readonly IComboOptionRepository _options;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IProductRepository _products;
    private readonly ITaxRepository _taxes;

    public ComboExpander(IComboGroupRepository groups, IComboOptionRepository options, IMenuCatalogRepository catalog, IProductRepository products, ITaxRepository taxes)
    {
        _groups = groups;
        _options = options;
        _catalog = catalog;
        _products = products;
        _taxes = taxes;
    }

    /// <summary>
    /// Satırları açar. Kombo olmayan satırlarda <see cref="CartLineDto.ComboOptionIds"/> boş
    /// olmalıdır; aksi hâlde açma reddedilir.
    /// </summary>
    public async Task<Result<ComboExpansion>> ExpandAsync(
        IReadOnlyList<CartLineDto> lines,
        Guid branchId,
        DateTime atUtc,
        Guid? priceListId,
        CancellationToken ct)
    {
        // Kombo bağ alanları sunucunun ürettiği alanlardır; istemciden gelmeleri reddedilir.
        if (lines.Any(l => l.ComboKey is not null || l.ComboHeader is not null))
        {
            return Fail("Kombo bağ alanları istemciden gönderilemez.");
        }

        // Duplicate product IDs are removed, so the group lookup is a single call for the whole
        // cart however many lines share a product.
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        var allGroups = await _groups.ListByProductIdsAsync(productIds, ct).ConfigureAwait(false);
        // Inactive groups are dropped. A product whose groups are all inactive is then handled as
        // a plain product, and any ComboOptionIds on its line are rejected as "not a combo".
        var comboGroups = allGroups.Where(g => g.IsActive).ToList();
        var comboProducts = comboGroups.Select(g => g.ProductId).ToHashSet();

        // When no cart product has an active group, options and taxes are never loaded. Lines pass
        // through unchanged, but only after confirming none of them carries option IDs.
        if (comboProducts.Count == 0)
        {
            if (lines.Any(l => l.ComboOptionIds is { Count: > 0 }))
            {
                return Fail("Bu ürün kombo değil.");
            }

            return Result.Success(ComboExpansion.Identity(lines));
        }

        // Only active group IDs are passed, so options of inactive groups are never fetched.
        // Inactive options are then filtered out here, once for all combo lines.
        var allOptions = await _options.ListByGroupIdsAsync(comboGroups.Select(g => g.Id).ToList(), ct).ConfigureAwait(false);
        var options = allOptions.Where(o => o.IsActive).ToList();
        var taxes = await _taxes.ListAsync(ct).ConfigureAwait(false);
        var taxesById = taxes.ToDictionary(t => t.Id);

        var result = new List<CartLineDto>();
        // origin runs in parallel with result: origin[i] is the index in lines of the input line
        // that produced result[i]. For example, [plain, combo with quantity 2 and 2 components]
        // gives 7 result lines and origin [0,1,1,1,1,1,1].
        var origin = new List<int>();

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (!comboProducts.Contains(line.ProductId))
            {
                if (line.ComboOptionIds is { Count: > 0 })
                {
                    return Fail("Bu ürün kombo değil.");
                }

                result.Add(line);
                origin.Add(index);
                continue;
            }

            // Only this product's groups are passed in. The shared option list is narrowed to
            // those groups inside ExpandLineAsync.
            var expanded = await ExpandLineAsync(
                line, index, comboGroups.Where(g => g.ProductId == line.ProductId).ToList(), options, taxesById, branchId, atUtc, priceListId, ct).ConfigureAwait(false);
            if (expanded.IsFailure)
            {
                return Result.Failure<ComboExpansion>(expanded.Error);
            }

            foreach (var component in expanded.Value)
            {
                result.Add(component);
                origin.Add(index);
            }
        }

        return Result.Success(new ComboExpansion(result, origin));
    }

    /// <summary>
    /// Builds the package lines for one combo line or returns the first validation error found.
    /// index is used only to point catalog errors at the offending input line.
    /// </summary>
    private async Task<Result<IReadOnlyList<CartLineDto>>> ExpandLineAsync(
        CartLineDto line,
        int index,
        List<ComboGroup> groups,
        List<ComboOption> allOptions,
        IReadOnlyDictionary<Guid, Tax> taxesById,
        Guid branchId,
        DateTime atUtc,
        Guid? priceListId,
        CancellationToken ct)
    {
        // Kombo satırında seçenek (modifier), satır iskontosu ve elle fiyat kabul edilmez.
        if (line.ModifierOptionIds is { Count: > 0 })
        {
            return FailLines("Kombo satırında seçenek (modifier) kullanılamaz.");
        }

        if (line.LineDiscount != 0m)
        {
            return FailLines("Kombo satırına satır iskontosu uygulanamaz.");
        }

        if (line.PriceOverride)
        {
            return FailLines("Kombo fiyatı elle değiştirilemez.");
        }

        // Each unit becomes its own package, so the quantity must be a whole number from 1 to
        // MaxComboQuantity. For example, 0, 2.5 and 51 are all rejected.
        if (line.Quantity < 1m || line.Quantity != decimal.Truncate(line.Quantity) || line.Quantity > MaxComboQuantity)
        {
            return FailLines($"Kombo adedi 1 ile {MaxComboQuantity} arasında tam sayı olmalıdır.");
        }

        // Sale state is resolved for this branch, time and price list. A null state is reported
        // the same way as an inactive one.
        var comboState = await _catalog.GetProductSaleStateAsync(line.ProductId, branchId, atUtc, priceListId, ct).ConfigureAwait(false);
        if (comboState is null || !comboState.IsActive)
        {
            return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, line.ProductId, comboState?.ProductName ?? line.ProductName, "inactive")], null, "Kombo bulunamadı veya pasif."));
        }

        if (comboState.IsClosedInBranch)
        {
            return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, line.ProductId, comboState.ProductName, "branch_closed")], null, "Kombo bu şubede satışa kapalı."));
        }

        if (comboState.IsUnavailable)
        {
            return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, line.ProductId, comboState.ProductName, "unavailable", comboState.Price, comboState.UnavailableUntilUtc)], null, "Kombo tükendi."));
        }

        // The client's price must match the catalog exactly. The error carries the current price
        // so the caller can refresh the line.
        if (line.UnitPrice != comboState.Price)
        {
            return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, line.ProductId, comboState.ProductName, "price_changed", comboState.Price)], null, "Kombo fiyatı değişti; güncellenmeli."));
        }

        // The product record supplies UnitId and TaxId for the header lines.
        var comboProduct = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
        if (comboProduct is null)
        {
            return FailLines("Kombo ürünü bulunamadı.");
        }

        // A null selection is treated as empty, which still passes when every group has MinSelect
        // 0.
        var selectedIds = line.ComboOptionIds ?? Array.Empty<Guid>();
        // Duplicates are rejected before counting, so one option cannot be counted twice toward a
        // group's MinSelect.
        if (selectedIds.Distinct().Count() != selectedIds.Count)
        {
            return FailLines("Kombo seçenekleri tekrarlanamaz.");
        }

        var groupIds = groups.Select(g => g.Id).ToHashSet();
        var availableOptions = allOptions.Where(o => groupIds.Contains(o.GroupId)).ToList();
        var chosen = new List<(ComboGroup Group, ComboOption Option)>();
        foreach (var selectedId in selectedIds)
        {
            // The search covers only active options of this combo's own groups. An active option
            // belonging to another combo is therefore rejected too.
            var option = availableOptions.FirstOrDefault(o => o.Id == selectedId);
            if (option is null)
            {
                return FailLines("Seçilen kombo seçeneği bu komboya ait değil ya da pasif.");
            }

            // First cannot fail here, because option.GroupId was taken from groupIds.
            chosen.Add((groups.First(g => g.Id == option.GroupId), option));
        }

        // Every group of the combo is checked, including groups with nothing chosen. For example,
        // a group with MinSelect 1 and no selection fails, and a group with MaxSelect 2 and three
        // selections fails.
        foreach (var group in groups)
        {
            var chosenCount = chosen.Count(s => s.Group.Id == group.Id);
            if (chosenCount < group.MinSelect)
            {
                return FailLines($"'{group.Name}' için en az {group.MinSelect} seçim yapılmalı.");
            }

            if (chosenCount > group.MaxSelect)
            {
                return FailLines($"'{group.Name}' için en fazla {group.MaxSelect} seçim yapılabilir.");
            }
        }

        // The order depends only on group and option sort keys, with Ids as tie-breakers, not on
        // the order the client sent. The same selection therefore always reaches the allocator and
        // the output in the same sequence.
        var selectableOptions = chosen
            .OrderBy(s => s.Group.SortOrder)
            .ThenBy(s => s.Group.Id)
            .ThenBy(s => s.Option.SortOrder)
            .ThenBy(s => s.Option.Id)
            .Select(s => s.Option)
            .ToList();

        // Each component takes its price from its own sale state and its tax from its product. The
        // first inactive, closed or sold-out component aborts the whole line.
        var components = new List<(ComboOption Option, Product Product, ProductSaleState State, Tax Tax)>();
        foreach (var option in selectableOptions)
        {
            var product = await _products.GetByIdAsync(option.ProductId, ct).ConfigureAwait(false);
            var state = await _catalog.GetProductSaleStateAsync(option.ProductId, branchId, atUtc, priceListId, ct).ConfigureAwait(false);
            if (product is null || state is null || !product.IsActive || !state.IsActive)
            {
                return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, option.ProductId, product?.Name ?? state?.ProductName ?? "?", "inactive")], null, "Kombo bileşeni satışa kapalı."));
            }

            if (state.IsClosedInBranch)
            {
                return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, option.ProductId, product.Name, "branch_closed")], null, "Kombo bileşeni bu şubede satışa kapalı."));
            }

            if (state.IsUnavailable)
            {
                return FailLines(CatalogLineValidator.ToError([new CatalogChangedLine(index, option.ProductId, product.Name, "unavailable", state.Price, state.UnavailableUntilUtc)], null, "Kombo bileşeni tükendi."));
            }

            // A missing tax definition fails the line instead of producing a component with no
            // rate.
            if (!taxesById.TryGetValue(product.TaxId, out var tax))
            {
                return FailLines($"Vergi tanımı bulunamadı: {product.TaxId}");
            }

            components.Add((option, product, state, tax));
        }

        // Kombo fiyatı bileşenlerin liste fiyatı ve ek ücretlerine göre dağıtılır.
        var allocated = ComboAllocator.Allocate(
            comboState.Price,
            components.Select(c => new ComboComponentInput(c.State.Price, c.Option.ExtraPrice)).ToList());

        // Holds quantity × (1 + components.Count) lines once filled.
        var bundle = new List<CartLineDto>();

        // Her adet bağımsız bir kombo paketidir: fiyatsız başlık satırı ve aynı
        // kombo anahtarıyla ona bağlanan bileşen satırları.
        var quantity = (int)line.Quantity;
        for (var packageIndex = 0; packageIndex < quantity; packageIndex++)
        {
            // A fresh key per package keeps the headers and components of separate packages apart
            // even when they come from the same input line.
            var comboKey = Guid.NewGuid();
            // The header keeps the client line's other fields but takes unit and tax from the
            // combo product. It is set to price 0 and quantity 1, and it drops the selected option
            // IDs.
            bundle.Add(line with
            {
                UnitId = comboProduct.UnitId,
                TaxId = comboProduct.TaxId,
                UnitPrice = 0m,
                Quantity = 1m,
                LineDiscount = 0m,
                ComboOptionIds = null,
                ComboKey = comboKey,
                ComboHeader = true
            });

            for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                var comp = components[componentIndex];
                var p = comp.Product;
                var tax = comp.Tax;

                // Vergi fiyata dahil değilse dağıtılan pay vergi hariç tutara indirilir.
                var unitPrice = tax.IsInclusive
                    ? allocated[componentIndex]
                    : Math.Round(allocated[componentIndex] / (1m + tax.Rate), 4, MidpointRounding.AwayFromZero);

                // Each component is a separate line with quantity 1 and no discount. Seat and
                // course numbers are copied from the combo line, and the line is tied to its
                // header by comboKey.
                bundle.Add(new CartLineDto(
                    p.Id,
                    p.UnitId,
                    p.TaxId,
                    p.Name,
                    unitPrice,
                    1m,
                    0m,
                    null,
                    null,
                    false,
                    line.SeatNo,
                    line.CourseNo,
                    null,
                    ComboKey: comboKey));
            }
        }

        return Result.Success<IReadOnlyList<CartLineDto>>(bundle);
    }

    /// <summary>
    /// Wraps a message as a validation error for the top-level result.
    /// </summary>
    private static Result<ComboExpansion> Fail(string message)
    {
        return Result.Failure<ComboExpansion>(Error.Validation(message));
    }

    /// <summary>
    /// Wraps a message as a validation error for a single combo line's result.
    /// </summary>
    private static Result<IReadOnlyList<CartLineDto>> FailLines(string message)
    {
        return Result.Failure<IReadOnlyList<CartLineDto>>(Error.Validation(message));
    }

    /// <summary>
    /// Passes a structured catalog error through unchanged, keeping its line index and reason code.
    /// </summary>
    private static Result<IReadOnlyList<CartLineDto>> FailLines(Error error)
    {
        return Result.Failure<IReadOnlyList<CartLineDto>>(error);
    }
}
