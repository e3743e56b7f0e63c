namespace Pellenex.Api.Contracts.Dto;

/// <summary>Create or update one choice inside a <see cref="UpsertModifierGroupRequest"/>.</summary>
public sealed record UpsertModifierOptionRequest(
    Guid? Id,
    string Name,
    decimal PriceDelta,
    bool IsDefault = false,
    bool IsActive = true,
    int SortOrder = 0);

/// <summary>Create or replace a modifier group and all of its choices.</summary>
public sealed record UpsertModifierGroupRequest(
    string Name,
    int MinSelect,
    int MaxSelect,
    bool IsPortion,
    bool IsActive,
    int SortOrder,
    IReadOnlyList<UpsertModifierOptionRequest> Options,
    bool PriceIsPercent = false);

/// <summary>Replaces the full ordered group set attached to one product.</summary>
public sealed record SetProductModifierGroupsRequest(IReadOnlyList<Guid> GroupIds);
