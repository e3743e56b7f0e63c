/*
 * Station request whose defaults make an omitted station non-default, active and sorted at zero.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record KitchenStationRequest(
    string Code,
    string Name,
    bool IsDefault = false,
    bool IsActive = true,
    int SortOrder = 0);
