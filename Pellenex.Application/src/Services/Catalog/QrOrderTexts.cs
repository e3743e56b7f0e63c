/*
 * Holds the fixed Turkish guest messages for QR ordering, and maps status names to Turkish labels
 * for guests.
 */
namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Misafir-QR "sipariş iste" sözleşmesinin sabit Türkçe metinleri.
/// </summary>
public static class QrOrderTexts
{
    /// <summary>Masa açık değilken gösterilen metin.</summary>
    public const string TableNotOpen = "Garsonunuz masanızı açtığında buradan sipariş isteyebilirsiniz.";

    /// <summary>
    /// This message is for a QR code that opens the menu only, not ordering.
    /// </summary>
    public const string NotTableToken = "Bu QR kodu yalnız menü içindir. Sipariş için garsonunuzu çağırın.";
    public const string SessionExpired = "Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın.";
    public const string TooManySessions = "Bu masada çok fazla açık oturum var. Lütfen garsonunuzu çağırın.";
    public const string BillHint = "Hesap için garsonunuzu çağırın.";
    /// <summary>
    /// This message says the first request is kept when a request id comes back with a different
    /// basket.
    /// </summary>
    public const string RequestIdReused =
        "Bu istek kimliği daha önce farklı bir sepetle kullanıldı. İlk isteğiniz korunuyor; "
        + "sepetinizi kontrol edip yeniden gönderin.";

    /// <summary>Misafir tarafında durumun Türkçe karşılığı.</summary>
    public static string StatusText(string status) => status switch
    {
        "Accepted" => "Onaylandı",
        "Rejected" => "Reddedildi",
        "Expired" => "Süresi doldu",
        _ => "Bekliyor",
    };
}
