using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// MVP-D T12 — yazar kasa doğrulaması için adisyon kesitinde dondurulmuş snapshot (SaleId +
/// toplam + RowVersion + kalem sayısı + requested ödemeler).
/// </summary>
public sealed record FiscalCloseSnapshot(
    int Version,
    Guid SaleId,
    long GrandTotalKurus,
    long SaleRowVersion,
    int ItemCount,
    IReadOnlyList<PaymentDto> Payments,
    IReadOnlyList<Guid?>? PaymentBillGroupIds = null)
{
    /// <summary>
    /// Value written into Version for this record shape, so a snapshot read later can be matched to
    /// its field layout.
    /// </summary>
    public const int CurrentVersion = 1;
}
