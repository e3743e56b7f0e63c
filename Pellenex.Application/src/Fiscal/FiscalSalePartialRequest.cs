using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Kısmi ödemeyi fişleme isteği. Satışı, ödeme girdilerini ve isteğe bağlı olarak
/// hesap grubunu ve tekrar denenecek önceki işlemi taşır.
/// </summary>
public sealed record FiscalSalePartialRequest(
    Guid SaleId,
    IReadOnlyList<PaymentDto> Payments,
    Guid? BillGroupId = null,
    Guid? RetryTransactionId = null);
