namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Client-safe guest menu snapshot. It never includes recipes, stock, employee data,
/// document identifiers, fiscal payloads or internal audit details.
/// </summary>
public sealed record GuestMenuItem(
    Guid Id,
    string Name,
    string Description,
    decimal Price,
    bool IsAvailable,
    string AvailabilityNote,
    IReadOnlyList<GuestMenuOptionGroup> OptionGroups,
    /// <summary>Per-language fields of the item.</summary>
    IReadOnlyDictionary<string, GuestMenuText>? Translations = null,
    /// <summary>Declared allergens.</summary>
    IReadOnlyList<string>? Allergens = null,
    /// <summary>Allergens present by cross-contact only.</summary>
    IReadOnlyList<string>? Traces = null,
    /// <summary>Catalogue tags.</summary>
    IReadOnlyList<string>? Tags = null);

/// <summary>
/// Items is required, while Translations and CategoryId default to null.
/// </summary>
public sealed record GuestMenuCategory(
    string Name,
    IReadOnlyList<GuestMenuItem> Items,
    /// <summary>Per-language name and description of the category.</summary>
    IReadOnlyDictionary<string, GuestMenuText>? Translations = null,
    /// <summary>Category identifier; may be null.</summary>
    string? CategoryId = null);

/// <summary>
/// Languages defaults to null rather than an empty list when not supplied.
/// </summary>
public sealed record GuestMenu(
    string Language,
    string BusinessName,
    string BranchName,
    int MenuVersion,
    DateTime PublishedAtUtc,
    bool PricesIncludeVat,
    string PrintedListNotice,
    IReadOnlyList<GuestMenuCategory> Categories,
    /// <summary>Every language carried by the snapshot.</summary>
    IReadOnlyList<string>? Languages = null);

/// <summary>
/// Menu is null at least for Invalid, so check Status before reading Menu.
/// </summary>
public sealed record GuestMenuLookup(
    GuestMenuStatus Status,
    GuestMenu? Menu,
    Guid? TableId = null,
    GuestMenuTheme? Theme = null)
{
    /// <summary>
    /// One shared instance serves every bad token. Positional record members are init-only, so
    /// callers cannot alter it. It carries no menu, table or theme.
    /// </summary>
    public static readonly GuestMenuLookup Invalid = new(GuestMenuStatus.InvalidToken, null);
}
