/*
 * Station response in which every field is required, with no defaults supplied.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record KitchenStationResponse(
    Guid Id,
    string Code,
    string Name,
    bool IsDefault,
    bool IsActive,
    int SortOrder);
