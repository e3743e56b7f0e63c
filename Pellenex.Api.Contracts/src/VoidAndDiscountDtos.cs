namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Request body for voiding a line item.
/// </summary>
/// <param name="Quantity">Quantity to void.</param>
/// <param name="Reason">Optional reason for the void.</param>
public sealed record VoidSaleItemRequest(
    decimal Quantity,
    string? Reason = null,
    Guid? RequestId = null,
    string? ReasonCode = null,
    string? ReasonText = null,
    string? StockDisposition = null,
    string? ApprovalToken = null,
    bool DiscardWithoutVoidRecord = false);

/// <summary>
/// Request body for comping a line item. It has no quantity or stock disposition, unlike the line
/// void request, and every field is optional, so an empty body is a valid request.
/// </summary>
public sealed record CompSaleItemRequest(
    string? Reason = null,
    Guid? RequestId = null,
    string? ReasonCode = null,
    string? ReasonText = null,
    string? ApprovalToken = null);

/// <summary>
/// Request body for voiding a whole sale. It names no line or quantity, and its single stock
/// disposition covers the sale as a whole.
/// </summary>
public sealed record VoidSaleRequest(
    string? Reason = null,
    Guid? RequestId = null,
    string? ReasonCode = null,
    string? ReasonText = null,
    string? ApprovalToken = null,
    string? StockDisposition = null);

/// <summary>
/// Request body for applying a manual discount, line or cart level.
/// </summary>
public sealed record ApplyManualDiscountRequest(
    string Mode,
    decimal Value,
    string Reason,
    Guid? SaleItemId = null,
    Guid? RequestId = null,
    string? ApprovalToken = null);

/// <summary>
/// Request body for removing a manual discount.
/// </summary>
public sealed record RemoveManualDiscountRequest(
    Guid? RequestId = null,
    string? ApprovalToken = null);
