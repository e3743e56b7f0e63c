/*
 * Builds a read-only list of purchase invoice rows, filtered by an optional date range and
 * supplier, inside a read-committed unit of work. The invoices come from one repository query and
 * all suppliers from a second. The rows are matched to supplier names in memory through a
 * dictionary keyed by supplier id, so no lookup is made per invoice. The transaction is rolled
 * back on success and on error, and any exception becomes a generic failure result.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>Tek bir alış faturası satırı için okunur veri.</summary>
public sealed record PurchaseInvoiceListItem(
    Guid Id,
    Guid? SupplierId,
    string? SupplierName,
    string InvoiceNo,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    bool IsOnAccount,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string Currency);

/// <summary>
/// Belirli bir tedarikçi/tarih aralığına ait alış faturalarını listeler.
/// </summary>
public sealed class ListPurchaseInvoicesService
{
    private readonly IUnitOfWork _uow;
    private readonly IPurchaseInvoiceRepository _invoices;
    private readonly ISupplierRepository _suppliers;
    private readonly ILogger? _logger;

    public ListPurchaseInvoicesService(
        IUnitOfWork uow,
        IPurchaseInvoiceRepository invoices,
        ISupplierRepository suppliers,
        ILogger<ListPurchaseInvoicesService>? logger = null)
    {
        _uow = uow;
        _invoices = invoices;
        _suppliers = suppliers;
        _logger = logger;
    }

    /// <summary>
    /// Null values for from, to or supplierId are passed unchanged to the repository, and the
    /// repository decides how each null affects the filter.
    /// </summary>
    public async Task<Result<IReadOnlyList<PurchaseInvoiceListItem>>> ExecuteAsync(
        DateOnly? from,
        DateOnly? to,
        Guid? supplierId,
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var invoices = await _invoices.ListAsync(from, to, supplierId, ct).ConfigureAwait(false);

            // Tedarikçi adlarını topluca (bilinmeyenler null) çekip cache'le.
            var allSuppliers = await _suppliers.ListAsync(ct).ConfigureAwait(false);
            // ToDictionary throws if two suppliers share an Id. That exception lands in the catch
            // below, and the whole call fails.
            var suppliers = allSuppliers.ToDictionary(x => x.Id);

            var result = invoices.Select(i => new PurchaseInvoiceListItem(
                i.Id,
                i.SupplierId,
                i.SupplierId is { } sid && suppliers.TryGetValue(sid, out var s) ? s.Name : null,
                i.InvoiceNo,
                i.InvoiceDate,
                i.DueDate,
                i.IsOnAccount,
                i.SubTotal,
                i.TaxTotal,
                i.GrandTotal,
                "TRY")).ToList();

            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<PurchaseInvoiceListItem>>(result);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ListPurchaseInvoicesService beklenmeyen hata.");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IReadOnlyList<PurchaseInvoiceListItem>>(Error.UnexpectedGeneric());
        }
    }
}
