using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Kısmi ödeme için dondurulan anlık görüntü.
/// Ödeme tutarını ve fişe yazılacak kalemleri içerir; genel toplamı ve
/// önceki ödemeleri de taşır.
/// </summary>
public sealed record FiscalPartialSnapshot(
    int Version,
    Guid SaleId,
    long GrandTotalKurus,
    long PaidBeforeKurus,
    long AmountKurus,
    bool ClosesSale,
    IReadOnlyList<PaymentDto> Payments,
    Guid? BillGroupId,
    IReadOnlyList<FiscalPartialLine> Lines)
{
    /// <summary>
    /// Stamped on newly built snapshots; a stored snapshot keeps the Version it was written with.
    /// </summary>
    public const int CurrentVersion = 1;
}

/// <summary>
/// One receipt line; amounts are whole kuruş, so 12.50 becomes 1250.
/// </summary>
public sealed record FiscalPartialLine(
    Guid SaleItemId,
    string Name,
    decimal Quantity,
    long AmountKurus,
    long DiscountKurus,
    int TaxRateBp);
