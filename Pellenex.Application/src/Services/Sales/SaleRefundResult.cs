/*
 * Data shapes for refunds: requested refund lines, refundable sale items and the sale's payments.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Points back to an original sale item by its id.
/// </summary>
public sealed record RefundLineDto(Guid OriginalSaleItemId, decimal Quantity);

public sealed record RefundableSaleItemDto(
    Guid SaleItemId,
    string ProductName,
    decimal UnitPrice,
    decimal Quantity,
    decimal RemainingQuantity,
    decimal LineTotal);

public sealed record RefundableSalePaymentDto(PaymentMethod Method, decimal Amount);
