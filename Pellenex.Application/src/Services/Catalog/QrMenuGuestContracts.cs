/*
 * Records that describe the guest menu's options and option groups, with optional translations
 * keyed by string.
 */
namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// A name with an optional description, used as the value in translation dictionaries.
/// </summary>
public sealed record GuestMenuText(
    string Name,
    string? Description = null);

public sealed record GuestMenuOption(
    Guid Id,
    string Name,
    decimal PriceDelta,
    IReadOnlyDictionary<string, GuestMenuText>? Translations = null);

public sealed record GuestMenuOptionGroup(
    Guid Id,
    string Name,
    bool IsPortion,
    bool IsRequired,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<GuestMenuOption> Options,
    IReadOnlyDictionary<string, GuestMenuText>? Translations = null);
