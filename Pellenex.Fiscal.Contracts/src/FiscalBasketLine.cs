namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// A sold basket line; amounts are in kuruş, the quantity in thousandths,
/// the tax rate in basis points.
/// </summary>
public sealed record FiscalBasketLine(
    int LineNo, string Name, string? Barcode, long QuantityMilli, string? Unit,
    long UnitPriceKurus, long DiscountKurus, long LineTotalKurus, int TaxRateBp, int SectionNo);
