namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Sipariş/fiş görünen etiketleri ve telefon maskesi.
/// </summary>
public static class SaleOrderLabels
{
    private const string DeliveryPrefix = "PAKET #";
    private const string TakeAwayPrefix = "GEL AL #";

    /// <summary>
    /// Only delivery and take-away orders that have a number get a header. Everything else yields
    /// null.
    /// </summary>
    public static string? KitchenHeader(string serviceType, int? orderNo) => serviceType switch
    {
        "Delivery" when orderNo.HasValue => $"{DeliveryPrefix}{orderNo.Value}",
        "TakeAway" when orderNo.HasValue => $"{TakeAwayPrefix}{orderNo.Value}",
        _ => null
    };

    public static bool IsKitchenHeader(string? value)
        => value is not null && (value.StartsWith(DeliveryPrefix, StringComparison.Ordinal)
                                 || value.StartsWith(TakeAwayPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Telefonun ekranlık maskesi: rakamlar çıkarılır; 6 haneden kısa numara yalnız yıldız olur;
    /// 11 haneli ve 90 ile başlayan 12 haneli numaralar kalıba göre maskelenir; diğerlerinde ilk
    /// iki ve son dört hane görünür.
    /// </summary>
    public static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Short numbers show no digits, with at least four stars: "123" gives "****".
        if (digits.Length < 6) return new string('*', Math.Max(digits.Length, 4));
        // Example: 05321234567 gives "05** *** 45 67".
        if (digits.Length == 11)
            return $"{digits[..2]}** *** {digits.Substring(7, 2)} {digits.Substring(9, 2)}";
        // Example: 905321234567 gives "+90 5** *** 45 67".
        if (digits.Length == 12 && digits.StartsWith("90", StringComparison.Ordinal))
            return $"+90 {digits[2]}** *** {digits.Substring(8, 2)} {digits.Substring(10, 2)}";
        // Example: 12345678 gives "12** 56 78". With 6 digits there are no stars, so every digit
        // is shown.
        var tail = digits[^4..];
        return $"{digits[..2]}{new string('*', digits.Length - 6)} {tail[..2]} {tail[2..]}";
    }
}
