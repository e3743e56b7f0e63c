/*
 * Holds fixed caps for web menu content (counts, text lengths, price and image size) and the
 * record that carries one publish attempt's inputs.
 */
namespace Pellenex.Application.Services.WebMenu;

public static class WebMenuLimits
{
    /// <summary>
    /// These are count caps for categories, items, option groups and choices.
    /// </summary>
    public const int MaxCategories = 100;
    public const int MaxItems = 500;
    public const int MaxOptionGroups = 10;
    public const int MaxChoices = 30;

    /// <summary>
    /// These are length caps for names and descriptions.
    /// </summary>
    public const int MaxBusinessName = 120;
    public const int MaxCategoryName = 80;
    public const int MaxItemName = 120;
    public const int MaxDescription = 500;
    public const int MaxOptionName = 80;
    public const decimal MaxPrice = 10_000_000m;

    /// <summary>
    /// This works out to 400 × 1024 = 409,600 bytes per image.
    /// </summary>
    public const int MaxImageBytes = 400 * 1024;
}

/// <summary>Bir yayın denemesine özel girdiler.</summary>
public sealed record WebMenuBuildInput(
    string? Slug,
    string BusinessName,
    string BranchName,
    bool ShowPrices,
    IReadOnlyDictionary<Guid, string> Descriptions,
    IReadOnlyDictionary<Guid, string> ImageHashes,
    WebMenuTheme? Theme = null,
    WebMenuOrdering? Ordering = null);
