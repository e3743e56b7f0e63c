namespace Pellenex.Application.Services.Sales;

/// <summary><see cref="CatalogLineValidator.CheckAsync"/> sonucu: sorunlu satırlar ve her satır için
/// eşleşen liste fiyatı.</summary>
public sealed record CatalogLineCheck(
    IReadOnlyList<CatalogChangedLine> Issues,
    IReadOnlyList<decimal?> ListPrices);
