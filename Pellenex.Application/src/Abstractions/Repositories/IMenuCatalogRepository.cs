namespace Pellenex.Application.Abstractions.Repositories;

public interface IMenuCatalogRepository
{
    Task<ProductSaleState?> GetProductSaleStateAsync(Guid productId, Guid branchId, DateTime atUtc,
        Guid? priceListId = default, CancellationToken ct = default);

    /// <summary>
    /// atUtc fixes the instant, so this list and GetMenuHashAsync called with the same value
    /// describe the same menu.
    /// </summary>
    Task<IReadOnlyList<MenuProductSnapshot>> ListActiveMenuAsync(Guid branchId, DateTime atUtc,
        CancellationToken ct = default);

    /// <summary>Hash of the active menu, used by the QR menu's weak ETag.</summary>
    Task<string> GetMenuHashAsync(Guid branchId, DateTime atUtc, CancellationToken ct = default);
}
