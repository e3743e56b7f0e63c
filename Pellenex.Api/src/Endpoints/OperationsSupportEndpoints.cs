/*
 * Carries printer setup and health-alert data between the API and its callers; the printer and
 * alert records build themselves from a domain Printer or a PrinterHealthView through static From
 * factories.
 */
using System.ComponentModel.DataAnnotations; using System.Threading.RateLimiting; using Pellenex.Integrations.Yemeksepeti;
namespace Pellenex.Api.Endpoints;

public sealed record ReceiptTemplateRequest(int WidthChars, string Name, List<ReceiptBlockDto> Blocks);

public sealed record DiscoveredPrinterDto(string Address, int Port, string HostName, string Transport);

public sealed record PrinterDto(Guid Id, string Name, string Role, string Transport, string Target, int? Port, int WidthChars, bool IsActive, Guid? StationId,
    Guid? FallbackPrinterId = null, string? FallbackPrinterName = null, string HealthStatus = "Online", string? HealthMessage = null, DateTime? HealthSinceUtc = null)
{
    /// <summary>
    /// Passes no health view, so HealthStatus falls back to "Online" and the fallback name, message
    /// and since-time stay null.
    /// </summary>
    public static PrinterDto From(Pellenex.Domain.Printing.Printer p) => From(p, null);

    /// <summary>
    /// FallbackPrinterId comes from the printer, while the fallback name and health fields come
    /// from the view, so a printer with a fallback but no view shows no fallback name.
    /// </summary>
    public static PrinterDto From(Pellenex.Domain.Printing.Printer p, Pellenex.Application.Services.Printing.PrinterHealthView? health) =>
        new(p.Id, p.Name, p.Role.ToString(), p.Transport.ToString(), p.Target, p.Port, p.WidthChars, p.IsActive, p.StationId,
            p.FallbackPrinterId, health?.FallbackPrinterName, health?.Status ?? "Online", health?.Message, health?.SinceUtc);
}

public sealed record PrinterFallbackRequest(Guid? FallbackPrinterId);

public sealed record PrinterAlertDto(Guid PrinterId, string PrinterName, string Status, Guid? FallbackPrinterId, string? FallbackPrinterName, string Message, DateTime? SinceUtc)
{
    /// <summary>
    /// Copies each view field across unchanged, nulls included.
    /// </summary>
    public static PrinterAlertDto From(Pellenex.Application.Services.Printing.PrinterHealthView v) =>
        new(v.PrinterId, v.PrinterName, v.Status, v.FallbackPrinterId, v.FallbackPrinterName, v.Message, v.SinceUtc);
}
