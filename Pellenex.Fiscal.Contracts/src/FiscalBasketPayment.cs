namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// A payment of a basket; the amount is in kuruş.
/// </summary>
public sealed record FiscalBasketPayment(
    FiscalPaymentType Type, long AmountKurus, string? Label = null, string? OperatorCode = null, int PaymentNo = 0);
