/*
 * A read-only row describing one sale for a courier, with its customer and address, money totals,
 * status text and optional dispatch and delivery times.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierOrderLineResponse(
    Guid SaleId,
    int? OrderNo,
    string? Number,
    string CustomerName,
    string? DeliveryAddress,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    string FulfillmentStatus,
    string PaymentTiming,
    DateTime? DispatchedAtUtc,
    DateTime? DeliveredAtUtc);
