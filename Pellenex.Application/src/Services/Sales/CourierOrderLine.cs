/*
 * Holds one courier order's numbers, customer, delivery address, payment totals and dispatch and
 * delivery times.
 */
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Sales;

public sealed record CourierOrderLine(
    Guid SaleId, int? OrderNo, string Number, string? CustomerName,
    string? DeliveryAddress, decimal GrandTotal, decimal PaidTotal,
    decimal Remaining, string FulfillmentStatus, string PaymentTiming,
    DateTime? DispatchedAtUtc, DateTime? DeliveredAtUtc);
