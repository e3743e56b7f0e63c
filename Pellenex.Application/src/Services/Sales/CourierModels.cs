/*
 * Immutable records holding courier account data for a business date and the per-sale outcome of
 * settling a courier's collections.
 */
namespace Pellenex.Application.Services.Sales;

/// <summary>Courier'in cari satırı: zimmetli siparişler + toplanacak tutar.</summary>
public sealed record CourierAccountRow(
    Guid CourierId,
    string CourierName,
    bool IsActive,
    int InTransitCount,
    int DeliveredCount,
    decimal ToCollectTotal,
    double? AverageDeliveryMinutes,
    IReadOnlyList<CourierOrderLine> Orders);

public sealed record CourierAccountSummary(
    DateOnly BusinessDate,
    DateTime StartUtc,
    DateTime EndUtc,
    bool PaymentBlockedByFiscal,
    IReadOnlyList<CourierAccountRow> Couriers);

public sealed record CourierSettleResult(IReadOnlyList<CourierSettleItem> Items)
{
    /// <summary>
    /// Counts items whose Success is true, enumerating Items again on each access.
    /// </summary>
    public int SuccessCount => Items.Count(i => i.Success);
    /// <summary>
    /// Derived by subtraction, so 5 items with 3 successes give 2.
    /// </summary>
    public int FailureCount => Items.Count - SuccessCount;
}

public sealed record CourierSettleItem(Guid SaleId, int? OrderNo, bool Success, decimal Collected, string? Message);
