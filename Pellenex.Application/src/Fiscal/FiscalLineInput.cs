namespace Pellenex.Application.Fiscal;

/// <summary>
/// FiscalBasketBuilder'ın tükettiği ÖKC satır DTO'su. Tutarlar ondalık para olarak gelir;
/// kuruşa dönüşüm <see cref="FiscalBasketBuilder"/> içinde yapılır.
/// </summary>
public sealed record FiscalLineInput(
    string Name, string Barcode, decimal Quantity, string Unit,
    decimal UnitPriceGross, decimal GrossTotal, decimal LineDiscount,
    int TaxRateBp, int SectionNo);
