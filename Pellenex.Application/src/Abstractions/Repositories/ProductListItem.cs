namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Trailing parameters have defaults, so callers may pass only the first six; tax and unit ids then
/// stay Guid.Empty.
/// </summary>
public sealed record ProductListItem(
    Guid Id,
    string Name,
    string CategoryName,
    decimal Price,
    string UnitCode,
    int ImageVersion,
    Guid TaxId = default,
    decimal TaxRate = 0m,
    bool TaxInclusive = true,
    Guid UnitId = default,
    bool IsFixedPrice = false,
    decimal? StockQuantity = null,
    // Canlı stok denetimi yalnızda OPERASYONEL sinyal taşır; false iken ilgili
    // satır POS sepetinde devre dışı (tükendi/geçici engelli).
    bool IsAvailable = true,
    DateTime? UnavailableUntilUtc = null,
    bool UnitAllowsFractional = false,
    int UnitDecimals = 0,
    string? Sku = null,
    string? ManufacturerCode = null,
    string? Brand = null,
    bool IsActive = true)
{
    /// <summary>
    /// Declared explicitly but still seeded from the constructor parameter, so it defaults to true
    /// and `with` can override it.
    /// </summary>
    public bool IsActive { get; init; } = IsActive;

    /// <summary>
    /// Record equality compares this array by reference, so two items holding equal ids are still
    /// unequal.
    /// </summary>
    public Guid[]? ModifierGroupIds { get; init; }

    // Yoğun zamanlı fiyat penceresi: saat aralığındaysa `Price` indirimli
    // fiyatı taşır ve burada normal (pencere-dışı) fiyat gönderilir — adisyon satırında
    // üstü çizili normal + indirimli gösterimi için. Pencere kapalıyken null.
    public decimal? RegularPrice { get; init; }

    // Zamanlı fiyat penceresinin adı (ör. "Happy Hour") — POS'ta indirimli fiyat
    // yanına gösterilir; pencere-dışı/devre-dışı/yapılandırılmamışsa null.
    public string? TimedPriceLabel { get; init; }
}
