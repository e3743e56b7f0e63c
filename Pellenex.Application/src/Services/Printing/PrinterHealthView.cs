namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Yazıcı sağlık + failover GÖRÜNÜMÜ — "fiş nereye GİDİYOR" (UI rozeti için).
/// </summary>
/// <param name="Status">
/// <c>Online</c> = işler yazıcının kendisine gidiyor; <c>Failover</c> = işler yedek
/// yazıcıya yönleniyor (fiş YİNE basılıyor, asıl yazıcı not düşülmüş); <c>Error</c> =
/// asıl yazıcı yanıt vermiyor VE failover sağlanamıyor (asıl hata <see cref="LastError"/>).
/// </param>
public sealed record PrinterHealthView(
    Guid PrinterId,
    string PrinterName,
    string Status,
    Guid? FallbackPrinterId,
    string? FallbackPrinterName,
    string? Message,
    DateTime? SinceUtc,
    string? LastError);
