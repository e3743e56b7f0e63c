/*
 * Immutable per-sale result with a success flag, collected amount, and nullable order number and
 * message.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierSettleItemResponse(
    Guid SaleId,
    int? OrderNo,
    bool Success,
    decimal Collected,
    string? Message);
