using Pellenex.Integrations.Platform;

namespace Pellenex.Integrations.Yemeksepeti.Orders;

/// <summary>
/// YS cancel reason codes (Appendix F) with their <b>valid order types</b> — the doc is explicit:
/// "An error is returned if the reason code is not valid for the order type".
/// </summary>
public static class RejectReasons
{
    // Valid on all three order types as documented.
    private static readonly string[] All =
    {
        "Pickup",
        "VendorDelivery",
        "OwnDelivery",
    };

    // "Case 2 only" per the doc (WEATHER|OUTSIDE_AREA|ADDRESS|NO_RIDER).
    private static readonly string[] VendorOnly = { "VendorDelivery" };

    /// <summary>
    /// CARD_READER_NOT_AVAILABLE is not valid for OwnDelivery. These strings must match the
    /// parser's order types exactly, because the Contains check is case-sensitive.
    /// </summary>
    private static readonly string[] VendorAndPickup = { "VendorDelivery", "Pickup" };

    /// <summary>
    /// MOV_NOT_REACHED is never offered for Pickup orders.
    /// </summary>
    private static readonly string[] AnyDelivery = { "VendorDelivery", "OwnDelivery" };

    /// <summary>The catalogue. Wire order = insertion order (never reorder).</summary>
    public static readonly IReadOnlyList<RejectReason> Items =
    [
        new("ADDRESS_INCOMPLETE_MISSTATED", "Adres eksik ya da hatalı", VendorOnly),
        new("BAD_WEATHER", "Hava koşulları nedeniyle teslim edilemiyor", VendorOnly),
        new("BLACKLISTED", "Müşteri kara listede (şaka sipariş geçmişi)", All),
        new("CARD_READER_NOT_AVAILABLE", "Kart okuyucu yok", VendorAndPickup),
        new("CLOSED", "Restoran kapalı", All),
        new("FRAUD_PRANK", "Sahte ya da şaka sipariş", All),
        new("ITEM_UNAVAILABLE", "Ürün(ler) mevcut değil", All),
        new("MENU_ACCOUNT_SETTINGS", "Menü, fiyat ya da hesap ayarı sorunu", All),
        new("MOV_NOT_REACHED", "Minimum sipariş tutarının altında", AnyDelivery),
        new("NO_COURIER", "Kurye yok", VendorOnly),
        new("NO_PICKER", "Hazırlayacak kişi yok", All),
        new("NO_RESPONSE", "Restoran yanıt veremiyor", All),
        new("OUTSIDE_DELIVERY_AREA", "Teslimat bölgesi dışında", VendorOnly),
        new("TECHNICAL_PROBLEM", "Teknik sorun", All),
        // Test-only ("For test purposes only" per the doc).
        new("TEST_ORDER", "Test siparişi", All, TestOnly: true),
        new("TOO_BUSY", "Çok yoğun", All),
    ];

    /// <summary>Codes valid for this order type, minus test-only codes outside of test mode.</summary>
    public static IReadOnlyList<RejectReason> For(string orderType, bool isTest) =>
        Items.Where(r => r.OrderTypes.Contains(orderType) && (!r.TestOnly || isTest)).ToList();

    /// <summary>Validates a submitted code server-side.</summary>
    public static RejectReason? Find(string code, string orderType, bool isTest) =>
        For(orderType, isTest).FirstOrDefault(r => string.Equals(r.Code, code, StringComparison.Ordinal));
}
