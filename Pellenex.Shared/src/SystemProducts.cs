namespace Pellenex.Shared;

/// <summary>Sabit kimlikli ürünler: sistem kalemleri (servis bedeli, kuver) ve serbest (çeşitli) ürün.</summary>
public static class WellKnownIds
{
    public static readonly Guid ServiceChargeProduct = Guid.Parse("00000000-0000-0000-0000-000000000101");
    public static readonly Guid CoverProduct = Guid.Parse("00000000-0000-0000-0000-000000000102");
    public static readonly Guid MiscProduct = Guid.Parse("00000000-0000-0000-0000-000000000103");
}

/// <summary>
/// Satışa sistemin eklediği kalemler (Product.SystemKind dolu): "ServiceCharge" ve "Cover".
/// Kullanıcı bu ürünleri sepete ekleyemez; raporlar onları ürün satışından ayırır.
/// </summary>
public static class SystemProducts
{
    public const string ServiceCharge = "ServiceCharge";
    public const string Cover = "Cover";

    public static bool IsSystem(Guid productId) => KindOf(productId) is not null;

    public static string? KindOf(Guid productId) =>
        productId == WellKnownIds.ServiceChargeProduct ? ServiceCharge
        : productId == WellKnownIds.CoverProduct ? Cover
        : null;

    public static Guid IdOf(string kind) => kind switch
    {
        ServiceCharge => WellKnownIds.ServiceChargeProduct,
        Cover => WellKnownIds.CoverProduct,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Bilinmeyen sistem ürünü."),
    };

    public static string SkuOf(string kind) => kind switch
    {
        ServiceCharge => "SYS-SERVICE",
        Cover => "SYS-COVER",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Bilinmeyen sistem ürünü."),
    };

    public static string DefaultName(string kind) => kind switch
    {
        ServiceCharge => "Servis Bedeli",
        Cover => "Kuver",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Bilinmeyen sistem ürünü."),
    };

    /// <summary>Verilen ürün sütunu sistem ürünü değilse doğru olan SQL koşulu.</summary>
    public static string NotSystemSql(string column) =>
        $"{column} NOT IN ('{WellKnownIds.ServiceChargeProduct}'::uuid, '{WellKnownIds.CoverProduct}'::uuid)";
}
