using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Sepet satırlarının şube kataloğuna göre sunucu tarafında doğrulanması ve reddedilen satırlar için
/// tek bir hata üretilmesi.
/// </summary>
public static partial class CatalogLineValidator
{
    /// <summary>Katalog değiştiğinde dönen hata kodu.</summary>
    public const string ErrorCode = "catalog_changed";

    /// <summary><see cref="CatalogChangedLine.Reason"/> değeri: ürün bu şubede satışa kapalı.</summary>
    public const string BranchClosedReason = "branch_closed";

    /// <summary>Reddedilen satırlardan en az biri şubede satışa kapalıysa <see cref="ToError"/> bu kodu
    /// kullanır.</summary>
    private const string UnprocessableCode = "unprocessable";

    /// <summary><see cref="CheckAsync"/>'in yalnızca sorunlu satırları döndüren hali.</summary>
    public static async Task<IReadOnlyList<CatalogChangedLine>> ValidateAsync(
        IMenuCatalogRepository catalog, IReadOnlyList<CartLineDto> lines,
        Guid branchId, DateTime atUtc, CatalogLineValidationOptions options, CancellationToken ct)
        => (await CheckAsync(catalog, lines, branchId, atUtc, options, ct).ConfigureAwait(false)).Issues;

    /// <summary>
    /// Her satırı şubenin o anki satış durumuna göre denetler: pasif (inactive), şubede kapalı
    /// (branch_closed), tükendi (unavailable) ve fiyatı değişmiş (price_changed) satırlar döner. Kombo
    /// satırları ComboExpander'da denetlendiği için atlanır; el ile fiyatlanan satır (PriceOverride),
    /// AllowPriceOverride ve PlatformPricing fiyat denetimini kapatır.
    /// </summary>
    public static async Task<CatalogLineCheck> CheckAsync(
        IMenuCatalogRepository catalog, IReadOnlyList<CartLineDto> lines,
        Guid branchId, DateTime atUtc, CatalogLineValidationOptions options, CancellationToken ct)
    {
        var issues = new List<CatalogChangedLine>();
        var listPrices = new decimal?[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.ComboKey is not null || (options.ExemptMiscProduct && line.ProductId == WellKnownIds.MiscProduct)) continue;
            var state = await catalog.GetProductSaleStateAsync(line.ProductId, branchId, atUtc, options.PriceListId, ct).ConfigureAwait(false);
            var name = state?.ProductName ?? line.ProductName;
            if (state is null || !state.IsActive) { issues.Add(new(i, line.ProductId, name, "inactive")); continue; }
            listPrices[i] = state.Price;
            if (state.IsClosedInBranch) issues.Add(new(i, line.ProductId, name, BranchClosedReason));
            else if (state.IsUnavailable) issues.Add(new(i, line.ProductId, name, "unavailable", state.Price, state.UnavailableUntilUtc));
            else if (!options.AllowPriceOverride && !options.PlatformPricing && !line.PriceOverride && line.UnitPrice != state.Price)
                issues.Add(new(i, line.ProductId, name, "price_changed", state.Price));
        }
        return new CatalogLineCheck(issues, listPrices);
    }

    /// <summary>Kaleme liste fiyatını yazar; kombo olmayan bir satırın birim fiyatı liste fiyatından
    /// farklıysa kalemi fiyatı el ile değiştirilmiş olarak işaretler.</summary>
    public static void StampListPrice(Pellenex.Domain.Sales.SaleItem item, CartLineDto baseLine, decimal? listPrice)
    {
        item.ListUnitPrice = listPrice;
        // Combo lines and lines with no list price are never marked. For example, list price 10.00
        // and unit price 9.50 marks the line as overridden.
        item.PriceOverridden = baseLine.ComboKey is null && listPrice is { } p && baseLine.UnitPrice != p;
    }

    /// <summary>Reddedilen satırlar için tek hata: satırlar (ve varsa menü özeti) ek bilgi olarak taşınır;
    /// şubede satışa kapalı ürün varsa mesaj bu ürünlerin adlarını sayar.</summary>
    public static Error ToError(IReadOnlyList<CatalogChangedLine> issues, string? menuHash, string message)
    {
        var extensions = new Dictionary<string, object?> { ["lines"] = issues };
        if (menuHash is not null) extensions["menuHash"] = menuHash;
        // Distinct names a product once even if several of its lines were rejected, giving "'A',
        // 'B' bu şubede satışa kapalı."
        var closedNames = issues
            .Where(i => i.Reason == BranchClosedReason)
            .Select(i => i.ProductName).Distinct().ToList();
        // Any closed item switches the code to unprocessable and replaces the caller's message.
        // Otherwise catalog_changed carries the given message. The extensions are the same either
        // way.
        return closedNames.Count > 0
            ? new Error(UnprocessableCode,
                string.Join(", ", closedNames.Select(n => $"'{n}'")) + " bu şubede satışa kapalı.",
                extensions)
            : new Error(ErrorCode, message, extensions);
    }
}

/// <summary>Katalog doğrulamasının ayarları.</summary>
public sealed record CatalogLineValidationOptions(
    Guid? PriceListId = null,
    bool AllowPriceOverride = false,
    bool ExemptMiscProduct = false,
    bool PlatformPricing = false)
{
    /// <summary>
    /// All defaults: no price list, no overrides allowed, no misc exemption and no platform
    /// pricing.
    /// </summary>
    public static readonly CatalogLineValidationOptions Restaurant = new();
}
