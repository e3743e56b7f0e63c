using System.Collections.Generic;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// A flattened order whose GROUPS hold several lines (a combo header + its components)
/// can no longer use "group k → line k". This maps each returned line back to its
/// position in the ORIGINAL flat <see cref="OrderRequest.Lines"/> array so the
/// parallel-array acknowledge path (fiscalNumbers[i] ↔ lines[i]) stays position-true.
/// </summary>
/// <param name="Lines">The expanded lines (headers + computed components).</param>
/// <param name="OriginIndex">
/// For EVERY returned id (emission-group header included): its index into the original
/// flat <see cref="OrderRequest.Lines"/> array.
/// </param>
public sealed record ComboExpansion(IReadOnlyList<CartLineDto> Lines, IReadOnlyList<int> OriginIndex)
{
    /// <summary>
    /// The neutral expansion for every order that is NOT a combo. Position i of the
    /// result is line i, unchanged.
    /// </summary>
    public static ComboExpansion Identity(IReadOnlyList<CartLineDto> lines) =>
        new(lines, Enumerable.Range(0, lines.Count).ToList());

    /// <summary>
    /// <see cref="Remap"/> bound to this expansion's own origin map — the
    /// issues↔client-lines join, where the client built the issue from the EXPANDED
    /// order it was served and the caller holds the original flat lines.
    /// </summary>
    public IReadOnlyList<CatalogChangedLine> RemapIssues(IReadOnlyList<CatalogChangedLine> issues) =>
        Remap(OriginIndex, issues);

    /// <summary>
    /// Translate issue indices that the CLIENT built against an expanded request back
    /// to original flat-array indices.
    ///
    /// The client computes issue COORDINATES from the lines it is handed — under combos
    /// it is the EXPANDED order — while the response's FiscalNumbers stay position-true
    /// against the ORIGINAL flat lines (our OriginIndex). Without this remap,
    /// fiscalNumbers[coord] ↔ lines[coord] past a combo would pair the header's fiscal
    /// number with a component line.
    ///
    /// A null map passes through; a coordinate outside it passes through too, unchanged.
    /// </summary>
    public static IReadOnlyList<CatalogChangedLine> Remap(
        IReadOnlyList<int>? originIndex, IReadOnlyList<CatalogChangedLine> issues)
    {
        // With no map, the same list instance is returned, not a copy.
        if (originIndex is null)
        {
            return issues;
        }
        // Indices are translated only when they fall inside the map. Negative or too-large indices
        // keep their value, so callers may still see an expanded-order coordinate. The
        // with-expression gives a changed copy and leaves the caller's issue untouched.
        var remapped = issues
            .Select(i => i.Index >= 0 && i.Index < originIndex.Count ? i with { Index = originIndex[i.Index] } : i)
            .ToList();
        // This is always a new list, even when no index changed.
        return remapped;
    }
}
