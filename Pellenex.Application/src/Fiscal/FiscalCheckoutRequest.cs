using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Mali ödeme hizmetine geçen sepet: satırlar, ödemeler, sepet indirimi, not, fiyat listesi
/// ve isteğe bağlı yeniden denenen işlem kimliği.
/// </summary>
public sealed record FiscalCheckoutRequest(
    IReadOnlyList<CartLineDto> Lines,
    IReadOnlyList<PaymentDto> Payments,
    decimal CartDiscount = 0m,
    string? Note = null,
    Guid? PriceListId = null,
    Guid? RetryTransactionId = null);
