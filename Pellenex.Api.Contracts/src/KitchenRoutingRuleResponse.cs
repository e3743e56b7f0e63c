/*
 * Routing rule response with nullable product and category ids and a required station id.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record KitchenRoutingRuleResponse(
    Guid Id,
    Guid? ProductId,
    Guid? CategoryId,
    Guid StationId);
