/*
 * Immutable request naming a courier, the sale ids and a method string; PaymentMethodId is null
 * when omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierSettleRequest(
    Guid CourierId,
    IReadOnlyList<Guid> SaleIds,
    string Method,
    Guid? PaymentMethodId = null);
