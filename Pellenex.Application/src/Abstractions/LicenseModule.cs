namespace Pellenex.Application.Abstractions;

/// <summary>Licensable product modules.</summary>
public enum LicenseModule
{
    /// <summary>
    /// Bakkal is zero, so an unset module value reads as Bakkal.
    /// </summary>
    Bakkal = 0,
    Restoran = 1,
    Hirdavat = 2,
    MikroEntegrasyon = 3,
    YemeksepetiEntegrasyon = 4,
    TrendyolEntegrasyon = 5,
    // Names the endpoints and workers gate on; LicenseService grants only the six above.
    Core = 6,
    CoreOps = 7,
    Sales = 8,
    Pos = 9,
    RetailPos = 10,
    Payment = 11,
    PosHardware = 12,
    Bridge = 13,
    Kitchen = 14,
    Tables = 15,
    TableManagement = 16,
    Restaurant = 17,
    Waiter = 18,
    Kiosk = 19,
    QrMenu = 20,
    QrOrders = 21,
    MenuDesign = 22,
    FoodPack = 23,
    Integrations = 24,
    Mikro = 25,
    Trendyol = 26,
    Market = 27,
    General = 28,
}
