using Pellenex.Shared;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Katalog panelindeki satır içi (bulk) düzenleme için minimal giriş.
/// Diğer alanlar (kategori, birim, barkodlar, aday ürün vb.) tek tek
/// ürün düzenleme modalı üzerinden ayrı bir akışla yönetilir; bu akış sadece
/// ortak, hizli-duzenlenebilir hucreleri isler.
/// </summary>
public sealed record UpdateProductInlineInput(
    Guid Id,
    decimal? Price,
    decimal? StockQuantity,
    Guid? TaxId,
    bool isFixedPrice = false,
    decimal? PurchasePrice = null,
    bool? IsActive = null,
    decimal? ReorderLevel = null
);
