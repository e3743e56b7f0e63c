/*
 * Outcome of creating a sale order: its ids and number, service and payment labels, grand total,
 * kitchen tickets and a held flag.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

public sealed record SaleOrderCreateResult(
    Guid SaleId,
    int OrderNo,
    string Number,
    string ServiceType,
    string FulfillmentStatus,
    string PaymentTiming,
    decimal GrandTotal,
    Guid KitchenTicketId,
    IReadOnlyList<KitchenTicketSummary> KitchenTickets,
    bool Held);
