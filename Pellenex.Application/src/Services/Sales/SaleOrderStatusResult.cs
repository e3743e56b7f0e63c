/*
 * Immutable result reporting a sale's fulfillment status, overall status, whether all items were
 * served, and any warnings.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Sales;

public sealed record SaleOrderStatusResult(
    Guid SaleId,
    string FulfillmentStatus,
    SaleStatus SaleStatus,
    bool AllItemsServed,
    IReadOnlyList<string> Warnings);
