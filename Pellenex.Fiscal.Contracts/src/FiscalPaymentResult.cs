/*
 * One payment entry: its type and integer amount, with optional card, bank and operator details
 * defaulting to null.
 */
namespace Pellenex.Fiscal.Contracts;

public sealed record FiscalPaymentResult(
    FiscalPaymentType Type,
    long AmountKurus,
    string? CardMaskedPan = null,
    string? BankName = null,
    string? AuthCode = null,
    string? Rrn = null,
    int? PaymentNo = null,
    string? OperatorCode = null);
