/*
 * Describes one sale item line with its unit price, quantity, remaining quantity and line total.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record RefundableSaleItemResponse(
    Guid SaleItemId,
    string ProductName,
    decimal UnitPrice,
    decimal Quantity,
    decimal RemainingQuantity,
    decimal LineTotal);
