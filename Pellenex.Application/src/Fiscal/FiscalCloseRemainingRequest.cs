using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Bir satisin kalan odeme satirlariyla kapatilmasi istegi.
/// </summary>
/// <param name="SaleId">Satis kimligi.</param>
/// <param name="Reason">Kapanis aciklamasi.</param>
/// <param name="Payments">Kalan odeme satirlari.</param>
public sealed record FiscalCloseRemainingRequest(
    Guid SaleId,
    string Reason,
    IReadOnlyList<PaymentDto> Payments);
