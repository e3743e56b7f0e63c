/*
 * Immutable per-courier row holding order counts, an amount to collect, a nullable average
 * delivery time and that courier's order lines.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierAccountRowResponse(
    Guid CourierId,
    string CourierName,
    bool IsActive,
    int InTransitCount,
    int DeliveredCount,
    decimal ToCollectTotal,
    double? AverageDeliveryMinutes,
    IReadOnlyList<CourierOrderLineResponse> Orders);
