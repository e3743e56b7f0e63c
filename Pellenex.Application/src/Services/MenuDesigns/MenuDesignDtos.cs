/*
 * Immutable records that carry menu design asset metadata and saved themes.
 */
using System.Text.Json;

namespace Pellenex.Application.Services.MenuDesigns;

/// <summary>
/// DesignId is nullable, so an asset can exist without a design.
/// </summary>
public sealed record MenuDesignAssetDto(
    Guid Id,
    Guid? DesignId,
    string Kind,
    string Name,
    string ContentType,
    int SizeBytes,
    DateTime CreatedAtUtc);

/// <summary>
/// Theme stays an untyped JsonElement.
/// </summary>
public sealed record MenuDesignThemeDto(
    Guid Id,
    string Name,
    JsonElement Theme,
    DateTime UpdatedAtUtc);
