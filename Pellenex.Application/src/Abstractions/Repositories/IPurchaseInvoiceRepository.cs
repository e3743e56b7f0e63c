/*
 * Declares purchase invoice storage with a duplicate check and a listing filtered by date and
 * supplier.
 */
using System;
using System.Collections.Generic;
using Pellenex.Domain.Purchasing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن فاکتورهای خرید (<see cref="IRepository{TEntity}"/>).</summary>
public interface IPurchaseInvoiceRepository : IRepository<PurchaseInvoice>
{
    /// <summary>
    /// Checks the supplier and invoice number together, so callers can detect a repeated invoice
    /// before inserting one.
    /// </summary>
    System.Threading.Tasks.Task<bool> ExistsBySupplierAndInvoiceNoAsync(Guid supplierId, string invoiceNo, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<IReadOnlyList<PurchaseInvoice>> ListAsync(DateOnly? from, DateOnly? to, Guid? supplierId, System.Threading.CancellationToken ct = default);
}
