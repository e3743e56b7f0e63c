/*
 * Declares the repository contracts and data shapes used for menu publishing, customer statements,
 * price lists and products. The snapshot records hold a menu's products and modifier groups, with
 * optional translation dictionaries keyed by string. IMenuPublicationRepository works with
 * per-branch version numbers, and IProductRepository adds SKU and PLU lookups, paged list queries
 * and rows for exports, labels and scales. Each interface gives one member a default body, so an
 * implementer that omits it gets null for the HQ version or a plain insert.
 */
namespace Pellenex.Application.Abstractions.Repositories;

public sealed record MenuModifierGroupSnapshot(
    Guid Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    bool IsPortion,
    bool IsActive,
    int SortOrder,
    IReadOnlyList<MenuModifierOptionSnapshot> Options,
    IReadOnlyDictionary<string, MenuText>? Translations = null);

/// <summary>
/// Every parameter after ModifierGroups is optional, so a product can be built from the eight
/// leading values alone: it is then available, has no unavailability end time, and has no
/// translations or food info.
/// </summary>
public sealed record MenuProductSnapshot(
    Guid Id,
    string Name,
    Guid? CategoryId,
    string? CategoryName,
    Guid? TaxId,
    decimal TaxRate,
    decimal Price,
    IReadOnlyList<MenuModifierGroupSnapshot> ModifierGroups,
    bool IsUnavailable = false,
    DateTime? UnavailableUntilUtc = null,
    IReadOnlyDictionary<string, MenuText>? Translations = null,
    IReadOnlyDictionary<string, MenuText>? CategoryTranslations = null,
    MenuFoodInfo? Food = null);

public interface IMenuPublicationRepository : IRepository<Pellenex.Domain.Catalog.MenuPublication>
{
    Task<int> GetNextVersionAsync(Guid branchId, CancellationToken ct = default);
    Task<Pellenex.Domain.Catalog.MenuPublication> GetLatestAsync(Guid branchId, CancellationToken ct = default);
    Task<Pellenex.Domain.Catalog.MenuPublication> GetByVersionAsync(Guid branchId, int version, CancellationToken ct = default);

    /// <summary>
    /// HQ'nun yayımlanmış son menü versiyonu (tüm şubeler arasında max). Şube panelindeki rozet için;
    /// HQ'nun şube filtresi seçiliyken bile en yeni yayını gösterir. Varsayılan: <c>null</c>.
    /// </summary>
    Task<int?> GetLatestHqVersionAsync(CancellationToken ct = default)
        => Task.FromResult<int?>(null);
}

/// <summary>
/// Unlike the records, this is a mutable class with settable properties. Kind starts as an empty
/// string rather than null, while the other reference fields stay nullable.
/// </summary>
public sealed class CustomerStatementRow
{
    public DateTime DateUtc { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? RefNo { get; set; }
    public string? Note { get; set; }
    public decimal Amount { get; set; }
    public Guid? SaleId { get; set; }
}

public sealed record PriceListPrice(
    Guid ProductId,
    string ProductName,
    decimal Amount);

public interface IProductRepository : IRepository<Pellenex.Domain.Catalog.Product>
{
    Task<Pellenex.Domain.Catalog.Product?> GetBySkuAsync(string sku, CancellationToken ct = default);
    Task<Pellenex.Domain.Catalog.Product?> GetByPluAsync(string pluCode, CancellationToken ct = default);
    /// <summary>
    /// The cancellation token comes before limit, offset, ids and includeInactive. To pass any of
    /// those positionally, a caller must also pass ct, so named arguments are the usual form.
    /// </summary>
    Task<IReadOnlyList<ProductListItem>> ListWithCurrentPriceAsync(Guid? categoryId = null, Guid? panelId = null, Guid? priceListId = null, string? search = null, Guid? branchId = null, Guid? warehouseId = null, CancellationToken ct = default, int? limit = null, int offset = 0, IReadOnlyCollection<Guid>? ids = null, bool includeInactive = false);
    Task SetImageVersionAsync(Guid id, int version, CancellationToken ct = default);
    Task SetLastPurchasePriceAsync(Guid id, decimal price, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no list item is found for the id. includeInactive defaults to false, as in
    /// the list query.
    /// </summary>
    Task<ProductListItem?> GetListItemByIdAsync(Guid id, Guid? priceListId = null, Guid? branchId = null, Guid? warehouseId = null, CancellationToken ct = default, bool includeInactive = false);

    Task<IReadOnlyList<ProductCsvExportRow>> ListForCsvExportAsync(
        Guid branchId,
        Guid warehouseId,
        CancellationToken ct = default);

    Task<IReadOnlyList<ProductManagementRow>> ListForManagementAsync(
        Guid branchId,
        Guid warehouseId,
        CancellationToken ct = default);

    Task<IReadOnlyList<ScalePluRow>> ListForScalePluAsync(
        Guid? priceListId = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<ProductLabelRow>> ListForLabelsAsync(
        IReadOnlyList<Guid> ids,
        Guid? priceListId = null,
        CancellationToken ct = default);

    /// <summary>Urun yoksa ekler, varsa degistirmez. Toplu import icin (diger subelere ayni urunu gonderirken). Varsayilan: InsertAsync + true.</summary>
    async Task<bool> InsertIfAbsentAsync(Pellenex.Domain.Catalog.Product entity, CancellationToken ct = default)
    {
        // The default body calls InsertAsync without checking for an existing row and returns true
        // whenever that call completes. Any exception from InsertAsync propagates to the caller.
        await InsertAsync(entity, ct).ConfigureAwait(false);
        return true;
    }
}
