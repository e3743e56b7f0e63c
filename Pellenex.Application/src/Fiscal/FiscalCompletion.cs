using Pellenex.Domain.Fiscal;

namespace Pellenex.Application.Fiscal;

/// <summary>Agent tamamlama sonucu — kasa tamamlama bunu okur.</summary>
public sealed record FiscalCompletion(
    Guid TransactionId,
    FiscalTransactionStatus Status,
    Guid? SaleId,
    string? Message);
