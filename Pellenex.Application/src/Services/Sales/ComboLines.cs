using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Link one request line to the SaleItem that will be built from it. Call AFTER the
/// SaleItem is built — the request's ComboKey becomes the header's SaleItem Id.
/// </summary>
public static class ComboLines
{
    /// <summary>
    /// Anything other than an explicit true counts as a component.
    /// </summary>
    public static bool IsHeader(CartLineDto line) => line.ComboHeader == true;

    /// <summary>
    /// Stamps the combo linkage onto a built header or component before final persist.
    /// The header's SaleItem PK becomes the request-assigned ComboKey; the columns are
    /// only meaningful when the line arrived in a combo group, so this is a no-op for a
    /// standalone line.
    /// <para>
    /// A header is tagged <c>IsComboHeader</c>, gets the "None" consumption policy and is
    /// left with NO RecipeId; a component only records its parent.
    /// </para>
    /// </summary>
    public static void Stamp(SaleItem built, CartLineDto dto)
    {
        // Without a ComboKey nothing is stamped, even if the line claims to be a header.
        if (dto.ComboKey is not { } key)
        {
            return;
        }

        if (IsHeader(dto))
        {
            // The header's Id is overwritten with the key, the same value components store in
            // ComboParentId. StampHeaderPrices joins on exactly this.
            built.Id = key;
            built.IsComboHeader = true;
            built.ConsumptionPolicy = "None";
            built.RecipeId = null;
        }
        else
        {
            built.ComboParentId = key;
        }
    }

    /// <summary>
    /// After allocation each header carries the sum of its components' GROSS lines
    /// (LineTotal + LineDiscount). On a combo-free order this is a no-op.
    /// </summary>
    public static void StampHeaderPrices(IReadOnlyList<SaleItem> built)
    {
        foreach (var header in built.Where(i => i.IsComboHeader))
        {
            // A header with no matching components gets BaseUnitPrice 0. Components must already
            // carry their final LineTotal and LineDiscount.
            header.BaseUnitPrice = built.Where(i => i.ComboParentId == header.Id).Sum(i => i.LineTotal + i.LineDiscount);
        }
    }
}
