namespace Pellenex.Application.Services.Catalog;

/// <summary>The statuses a table call stands in.</summary>
public static class TableCallStatuses
{
    /// <summary>
    /// These are compared as exact, case-sensitive strings, so their spellings must not change.
    /// </summary>
    public const string Open = "Open";
    public const string Acknowledged = "Acknowledged";
}

/// <summary>
/// The two answers opening a table call may give.
/// </summary>
public enum GuestCallOutcome { Created, AlreadyOpen }

/// <summary>
/// The Turkish texts the guest sees for table calls.
/// </summary>
public static class TableCallTexts
{
    /// <summary>
    /// Waiter calls and bill requests each get a sent text and an already-sent text, matching
    /// GuestCallOutcome's Created and AlreadyOpen.
    /// </summary>
    public const string CallSent = "Garson çağrınız iletildi. Birazdan yanınızda olacak.";
    public const string BillSent = "Hesap isteğiniz iletildi. Birazdan yanınızda olacak.";
    public const string CallAlready = "Garson çağrınız zaten iletildi. Lütfen bekleyin.";
    public const string BillAlready = "Hesap isteğiniz zaten iletildi. Lütfen bekleyin.";
    public const string Cooldown = "Çok sık istek gönderdiniz. Lütfen bir dakika sonra tekrar deneyin.";
    public const string UnknownKind = "Geçersiz istek türü.";
}

/// <summary>The outcomes of reading the guest menu.</summary>
public enum GuestMenuStatus { Ok, InvalidToken, NotPublished }

/// <summary>
/// The web-menu texts the guest sees.
/// </summary>
public static class GuestMenuTexts
{
    public const string PrintedListNotice = "Basılı fiyat listesini garsonunuzdan isteyebilirsiniz.";

    /// <summary>
    /// The not-published and invalid-link texts both steer the guest to the printed menu.
    /// </summary>
    public const string NotPublished = "Menü güncelleniyor, lütfen basılı menüyü isteyin.";

    public const string InvalidLink = "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.";

    public const string Unavailable = "Şu an yok";
    public const string RateLimited = "Çok fazla istek gönderildi. Lütfen biraz sonra tekrar deneyin.";
}

/// <summary>The scale PLU file formats.</summary>
public enum ScalePluFormat { Csv, Txt }
