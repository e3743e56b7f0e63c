using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Abstractions.Fiscal;

/// <summary>Fiscal device that prints the legal receipt of a sale.</summary>
public interface IFiscalDevice
{
    bool IsAvailable { get; }

    /// <summary>
    /// Check Success on the result; FiscalReceiptNo and ZNo may be null.
    /// </summary>
    Task<FiscalReceiptResult> PrintFiscalReceiptAsync(SaleReceipt receipt, CancellationToken ct = default);
}
