/*
 * Request body holding a nullable station id for a kitchen routing rule.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record KitchenRoutingRuleRequest(Guid? StationId);
