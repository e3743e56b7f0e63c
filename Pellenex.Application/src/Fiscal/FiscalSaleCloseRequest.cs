using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// MVP-D T9 — yazar kasa (ÖKC) üzerinden adisyon kapatma isteği;
/// <c>CloseSaleCommand</c> kontratına <i>dokunmaz</i>, ayrı bir akış türüdür.
/// </summary>
public sealed record FiscalSaleCloseRequest(
    Guid SaleId,
    IReadOnlyList<PaymentDto> Payments,
    Guid? RetryTransactionId = null,
    IReadOnlyList<Guid?>? PaymentBillGroupIds = null);
