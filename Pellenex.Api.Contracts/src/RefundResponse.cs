/*
 * Carries only a refund id, as a Guid.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record RefundResponse(Guid RefundId);
