/*
 * Stands in for an electronic document integrator. IsConfigured is always false, and each
 * IssueAsync call logs a warning with the kind, receipt number and grand total. It then returns an
 * already completed failed result and issues nothing. The cancellation token is not used.
 */
using Pellenex.Application.Abstractions.Documents;
using Pellenex.Application.Services.Sales;
using Microsoft.Extensions.Logging;

namespace Pellenex.Infrastructure.Documents;

/// <summary>
/// GİB'e bağlı bir e-Belge entegratörü yapılandırılmadıysa varsayılan uygulama budur (fail-closed):
/// belge düzenlenmez, uyarı kaydedilir ve "yapılandırılmadı" başarısız sonucu döner.
/// </summary>
internal sealed class NoopElectronicDocumentService : IElectronicDocumentService
{
    private readonly ILogger<NoopElectronicDocumentService> _logger;

    public NoopElectronicDocumentService(ILogger<NoopElectronicDocumentService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// This is a constant; nothing in the class ever makes it true.
    /// </summary>
    public bool IsConfigured => false;

    public Task<ElectronicDocumentResult> IssueAsync(SaleReceipt receipt, ElectronicDocumentKind kind, CancellationToken ct = default)
    {
        _logger.LogWarning(
            "e-Belge entegratörü yapılandırılmamış — {Kind} düzenlenemedi (Fiş {Number}, Tutar {Total}).",
            kind, receipt.Number, receipt.GrandTotal);
        // The result has false in the first position, null in the second, and a fixed message. The
        // task is already complete, so no I/O happens.
        return Task.FromResult(new ElectronicDocumentResult(
            false, null,
            "e-Belge entegratörü yapılandırılmamış (GİB lisanslı entegratör gerekli)."));
    }
}
