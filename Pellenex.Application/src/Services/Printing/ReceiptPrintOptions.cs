namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Yapılandırmadaki <c>Receipt</c> bölümü: işletme adı ve sabit alt bilgi.
/// </summary>
public sealed class ReceiptPrintOptions
{
    /// <summary>
    /// Name of the configuration section these options are read from.
    /// </summary>
    public const string SectionName = "Receipt";

    /// <summary>İşletme adı.</summary>
    public string? BusinessName { get; set; }
    public string? Footer { get; set; }
}
