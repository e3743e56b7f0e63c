/*
 * Request body carrying the new status to set on a kitchen item.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Api.Contracts.Dto;

public sealed record UpdateItemStatusRequest(KitchenItemStatus NewStatus);
