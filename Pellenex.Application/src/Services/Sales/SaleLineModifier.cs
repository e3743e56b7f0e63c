using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Çekimde/e-Arşivde gösterilen tek bir satış kalemine uygulanan seçimin görünüm şekli.
/// </summary>
public sealed record SaleLineModifier(
    Guid GroupId,
    Guid OptionId,
    string GroupName,
    string OptionName,
    decimal PriceDelta,
    bool IsPortion)
{
    /// <summary>Kalıcı satış seçimini bu görünüme çevirir.</summary>
    public static SaleLineModifier From(SaleItemModifier m) => new(
        m.GroupId, m.OptionId, m.GroupNameSnapshot, m.OptionNameSnapshot,
        m.PriceDelta, m.IsPortion);

    /// <summary>
    /// Satış kalemi kimliğine göre satır başına seçimi gruplar; önce porsiyon, sonra
    /// grup sırasına göre.
    /// </summary>
    public static IReadOnlyDictionary<Guid, IReadOnlyList<SaleLineModifier>> BySaleItem(
        IEnumerable<SaleItemModifier> modifiers)
        => modifiers.GroupBy(m => m.SaleItemId)
                    .ToDictionary(
                        g => g.Key,
                        g => (IReadOnlyList<SaleLineModifier>)g
                             .OrderBy(m => m.IsPortion ? 0 : 1)
                             .ThenBy(m => m.SortOrder)
                             .Select(From)
                             .ToList());
}
