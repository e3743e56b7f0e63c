namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Alış faturası kalemi girdisi.
/// Discount: satır iskontosu (TL).
/// </summary>
public sealed record PurchaseInvoiceLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitCost,
    decimal TaxRate,
    decimal Discount = 0m);
