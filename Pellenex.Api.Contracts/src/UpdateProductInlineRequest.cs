namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// DataGrid hucre duzenlemesi — partial PATCH semantiği (yalniz gelen alanlar; null = dokunma).
/// </summary>
public sealed record UpdateProductInlineRequest(
    decimal? Price = null,
    decimal? StockQuantity = null,
    decimal? ReorderLevel = null,
    /// <summary>
    /// Alis fiyati. Ekrandaki "Alis" kolonuna eslenir.
    /// </summary>
    decimal? PurchasePrice = null,
    Guid? TaxId = null,
    /// <summary>
    /// Aktif durumu; null = dokunma.
    /// </summary>
    bool? IsActive = null);
