/*
 * Loads one purchase invoice for display inside a read-committed unit of work. It reads the
 * invoice header first, then its items in a single list query, then the supplier's name, but only
 * when the invoice has a supplier. Nothing is written, so every path after BeginAsync ends the
 * transaction with a rollback. Any exception is logged and turned into a generic failure result.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Purchasing;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>Bir alış faturasının detay bilgisi (tek fatura + kalemleri + tedarikçi adı).</summary>
public sealed record PurchaseInvoiceDetail(
    PurchaseInvoice Invoice,
    string? SupplierName,
    IReadOnlyList<PurchaseInvoiceItem> Items,
    string Currency);

/// <summary>
/// Tek bir alış faturasının detayını döndürür. Kalemler ayrı sorgudan
/// okunur (N+1 yok). Tedarikçi adı opsiyonel eklenir.
/// </summary>
public sealed class GetPurchaseInvoiceService
{
    private readonly IUnitOfWork _uow;
    private readonly IPurchaseInvoiceRepository _invoices;
    private readonly IPurchaseInvoiceItemRepository _items;
    private readonly ISupplierRepository _suppliers;
    private readonly ILogger? _logger;

    public GetPurchaseInvoiceService(
        IUnitOfWork uow,
        IPurchaseInvoiceRepository invoices,
        IPurchaseInvoiceItemRepository items,
        ISupplierRepository suppliers,
        ILogger<GetPurchaseInvoiceService>? logger = null)
    {
        _uow = uow;
        _invoices = invoices;
        _items = items;
        _suppliers = suppliers;
        _logger = logger;
    }

    /// <summary>
    /// An unknown id returns a NotFound failure before items or the supplier are queried. A found
    /// invoice with a null SupplierId gives a detail whose SupplierName is null.
    /// </summary>
    public async Task<Result<PurchaseInvoiceDetail>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var invoice = await _invoices.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (invoice is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<PurchaseInvoiceDetail>(Error.NotFound("Alış faturası"));
            }

            var items = await _items.ListByInvoiceAsync(id, ct).ConfigureAwait(false);

            string? supplierName = null;
            if (invoice.SupplierId.HasValue)
            {
                var supplier = await _suppliers.GetByIdAsync(invoice.SupplierId.Value, ct).ConfigureAwait(false);
                // If the supplier id no longer resolves, the name is left null and the call does
                // not fail.
                supplierName = supplier?.Name;
            }

            // The currency is a fixed literal and is not read from the invoice.
            var detail = new PurchaseInvoiceDetail(invoice, supplierName, items, "TRY");
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Success(detail);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "GetPurchaseInvoiceService beklenmeyen hata.");
            // Passing CancellationToken.None lets the rollback run even when the caller's
            // cancelled token caused the failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<PurchaseInvoiceDetail>(Error.UnexpectedGeneric());
        }
    }
}
