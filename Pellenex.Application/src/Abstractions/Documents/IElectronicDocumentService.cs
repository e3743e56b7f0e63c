using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Abstractions.Documents;

/// <summary>Issues electronic documents (e-Arşiv / e-Fatura) for a sale.</summary>
public interface IElectronicDocumentService
{
    bool IsConfigured { get; }

    /// <summary>
    /// Outcome comes back through Issued and Message; DocumentId may be null.
    /// </summary>
    Task<ElectronicDocumentResult> IssueAsync(SaleReceipt receipt, ElectronicDocumentKind kind, CancellationToken ct = default);
}
