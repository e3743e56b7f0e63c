namespace Pellenex.Application.Services.Printing;

/// <summary>Fiş düzeni seçenekleri: satır genişliği ve işletme adı, adresi, telefonu ile alt mesaj.</summary>
public sealed record ReceiptLayoutOptions(
    int WidthChars   = 42,
    string? BusinessName    = null,
    string? Footer          = null,
    string? BusinessAddress = null,
    string? BusinessPhone   = null);
