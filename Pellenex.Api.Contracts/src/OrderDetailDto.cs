/*
 * Immutable positional record carrying one order's sale, fulfillment, customer, payment totals and
 * courier details, with value-based equality across every field.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// The last four parameters default to null, so callers without courier or dispatch data can simply
/// omit them.
/// </summary>
public sealed record OrderDetailDto(
    Guid SaleId,
    string Number,
    int? OrderNo,
    string ServiceType,
    string? FulfillmentStatus,
    string PaymentTiming,
    DateTime? PromisedReadyAtUtc,
    DateTime CreatedAtUtc,
    DateTime? FulfillmentUpdatedAtUtc,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerPhoneMasked,
    string? DeliveryAddress,
    string? DeliveryNote,
    string? Note,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    string SaleStatus,
    bool AllItemsServed,
    int HeldItemCount,
    // Atanmış kurye bilgisi.
    Guid? CourierId = null,
    string? CourierName = null,
    DateTime? DispatchedAtUtc = null,
    DateTime? DeliveredAtUtc = null);
