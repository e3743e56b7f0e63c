namespace Pellenex.Application.Services.Catalog;

// ---------------------------------------------------------------------------
//  Records
// ---------------------------------------------------------------------------

/// <summary>A product option within a combo group.</summary>
public sealed record ComboOptionInput(
    Guid ProductId,
    decimal ExtraPrice,
    bool IsDefault,
    int SortOrder,
    bool IsActive = true);

/// <summary>Input payload for creating or updating a combo group.</summary>
public sealed record ComboGroupInput(
    string Name,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    IReadOnlyList<ComboOptionInput> Options,
    bool IsActive = true);

/// <summary>Read-model for UI consumption.</summary>
public sealed record ComboOptionDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal ExtraPrice,
    bool IsDefault,
    int SortOrder,
    bool IsActive);

/// <summary>Read-model for the full combo group with options.</summary>
public sealed record ComboGroupDto(
    Guid Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<ComboOptionDto> Options);
