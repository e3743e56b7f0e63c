/*
 * Request body carrying the kitchen item status a ticket should advance to.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Api.Contracts.Dto;

public sealed record AdvanceKitchenTicketRequest(KitchenItemStatus NewStatus);
