using Pellenex.Application.Abstractions.Fiscal;
using Pellenex.Application.Services.Sales;
using Microsoft.Extensions.Logging;

namespace Pellenex.Infrastructure.Fiscal;

/// <summary>
/// YN ÖKC bağlanmadıysa varsayılan uygulama bu sınıftır (fail-closed): mali fiş basılmaz, uyarı
/// kaydedilir ve "yapılandırılmadı" başarısız sonucu döner.
/// </summary>
internal sealed class NoopFiscalDevice : IFiscalDevice
{
    private readonly ILogger<NoopFiscalDevice> _logger;

    public NoopFiscalDevice(ILogger<NoopFiscalDevice> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Always false, so callers can check before printing. Printing still returns a failure rather
    /// than throwing.
    /// </summary>
    public bool IsAvailable => false;

    public Task<FiscalReceiptResult> PrintFiscalReceiptAsync(SaleReceipt receipt, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "YN ÖKC bağlı değil — mali fiş basılamadı (Fiş {Number}, Tutar {Total}).",
            receipt.Number, receipt.GrandTotal);
        // Logs a warning on every call and returns a failed result with a reason and no receipt
        // data. Callers must treat the receipt as not printed.
        return Task.FromResult(new FiscalReceiptResult(
            false, null, null,
            "YN ÖKC bağlı/yapılandırılmış değil (mali onaylı cihaz + GMP-3 gerekli)."));
    }
}
