/*
 * Holds a fixed list of restaurant reject codes and a filter that picks those allowed for an
 * order. For drops OwnCourierOnly codes unless ownCourier is true, and a null orderType skips the
 * type check.
 */
using Pellenex.Integrations.Platform;

namespace Pellenex.Integrations.Trendyol.Orders;

/// <summary>
/// TYE restoran red/iptal neden kodları: <c>621</c>–<c>627</c>.
/// </summary>
public static class TrendyolRejectReasons
{
    private static readonly string[] AllTypes = ["Pickup", "VendorDelivery", "OwnDelivery"];

    public static readonly IReadOnlyList<RejectReason> Items =
    [
        new("621", "Tedarik problemi", AllTypes, false, OwnCourierOnly: false),
        new("622", "Mağaza kapalı", AllTypes, false, OwnCourierOnly: false),
        new("623", "Mağaza siparişi hazırlayamıyor", AllTypes, false, OwnCourierOnly: false),
        new("624", "Yüksek yoğunluk / kurye yok", AllTypes, false, OwnCourierOnly: true),
        new("626", "Teslimat alanı dışında", AllTypes, false, OwnCourierOnly: true),
        new("627", "Sipariş karışıklığı", AllTypes, false, OwnCourierOnly: false),
    ];

    /// <summary>
    /// Example: For("Pickup", false) gives 621, 622, 623 and 627; with ownCourier true all six are
    /// returned. An orderType outside the three listed types matches none.
    /// </summary>
    public static IReadOnlyList<RejectReason> For(string? orderType, bool ownCourier) =>
        Items.Where(r => (ownCourier || !r.OwnCourierOnly)
                         && (orderType is null || r.OrderTypes.Contains(orderType))).ToList();
}
