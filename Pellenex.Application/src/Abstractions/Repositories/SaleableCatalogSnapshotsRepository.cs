namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One product modifier option in sale-output snapshot form: name, optional translations,
/// price delta, activity state and sort order.
/// </summary>
public sealed record MenuModifierOptionSnapshot(
    Guid Id,
    string Name,
    decimal PriceDelta,
    bool IsActive,
    int SortOrder,
    IReadOnlyDictionary<string, MenuText>? Translations = null);

/// <summary>One translated name and optional description.</summary>
public sealed record MenuText(string Name, string? Description = null);

/// <summary>A menu design logo image: its raw bytes and content type.</summary>
public sealed record MenuDesignLogo(byte[] Data, string ContentType);

/// <summary>Product food-safety info (language-neutral codes).</summary>
public sealed record MenuFoodInfo(
    IReadOnlyList<string> Contains,
    IReadOnlyList<string> Traces,
    IReadOnlyList<string> Tags)
{
    /// <summary>True when there is nothing to show.</summary>
    public bool IsEmpty => Contains.Count == 0 && Traces.Count == 0 && Tags.Count == 0;
}
