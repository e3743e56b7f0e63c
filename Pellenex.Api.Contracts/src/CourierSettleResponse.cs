/*
 * Immutable settlement result carrying success and failure counts alongside the per-sale item
 * list.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierSettleResponse(
    int SuccessCount,
    int FailureCount,
    IReadOnlyList<CourierSettleItemResponse> Items);
