/*
 * A refund request lists its lines as an original sale item id and a quantity; the reason, request
 * id and method are optional.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record RefundLineRequest(
    Guid OriginalSaleItemId,
    decimal Quantity);

public sealed record CreateRefundRequest(
    IReadOnlyList<RefundLineRequest> Lines,
    string? Reason = null,
    Guid? RequestId = null,
    string? RefundMethod = null);
