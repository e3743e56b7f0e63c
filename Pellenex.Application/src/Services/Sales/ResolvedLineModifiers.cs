namespace Pellenex.Application.Services.Sales;

/// <summary>
/// A product modifier resolved against the catalog: the option's group, name, price delta,
/// portion flag and sort order.
/// </summary>
public sealed record ResolvedModifier(
    Guid GroupId,
    Guid OptionId,
    string GroupName,
    string OptionName,
    decimal PriceDelta,
    bool IsPortion,
    int SortOrder);

/// <summary>
/// The result of resolving a product's modifiers: the resolved modifiers, their summed price delta,
/// and a signature for the modifier combination.
/// </summary>
public sealed record ResolvedLineModifiers(
    IReadOnlyList<ResolvedModifier> Modifiers,
    decimal DeltaTotal,
    string? Signature)
{
    /// <summary>
    /// Shared result for lines without options: no modifiers, zero price change and a null
    /// signature.
    /// </summary>
    public static readonly ResolvedLineModifiers None =
        new(Array.Empty<ResolvedModifier>(), 0m, null);

    /// <summary>
    /// Checks only the count, so an option with a zero price delta still counts.
    /// </summary>
    public bool HasModifiers => Modifiers.Count > 0;
}
