/*
 * Carries a printer add/update request, turning its text role and transport into enums with
 * fallbacks and validating fields in order so that only the first problem found is reported.
 */
using Pellenex.Domain.Printing;

namespace Pellenex.Api.Endpoints;

/// <summary>Yazıcı ekleme/güncelleme isteği.</summary>
public sealed record PrinterRequest(string Name, string Role, string Transport, string Target, int? Port,
    int WidthChars = 42, bool IsActive = true, Guid? StationId = null)
{
    /// <summary>
    /// Matching ignores case, and an unrecognised or null role falls back to Kitchen.
    /// </summary>
    public PrinterRole ParseRole() => Enum.TryParse<PrinterRole>(Role, true, out var r) ? r : PrinterRole.Kitchen;
    public PrinterTransportKind ParseTransport() =>
        Enum.TryParse<PrinterTransportKind>(Transport, true, out var t) ? t : PrinterTransportKind.Network;

    /// <summary>Doğrulama; hata yoksa null, varsa Türkçe mesaj.</summary>
    public string? Dogrula()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Yazıcı adı boş olamaz.";
        if (string.IsNullOrWhiteSpace(Target)) return "Yazıcı adresi (IP veya cihaz yolu) boş olamaz.";
        // A null Port matches neither relational pattern, so it passes; 0 or 70000 fails.
        // Non-network transports skip the check.
        if (ParseTransport() == PrinterTransportKind.Network && Port is < 1 or > 65535)
            return "Port 1-65535 aralığında olmalı.";
        return null;
    }
}
