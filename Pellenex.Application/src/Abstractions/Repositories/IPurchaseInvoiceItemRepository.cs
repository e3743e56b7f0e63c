/*
 * Declares storage for purchase invoice lines, adding to the generic repository a listing of the
 * lines of one invoice.
 */
using System;
using System.Collections.Generic;
using Pellenex.Domain.Purchasing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن ردیف‌های فاکتور خرید (<see cref="IRepository{TEntity}"/>).</summary>
public interface IPurchaseInvoiceItemRepository : IRepository<PurchaseInvoiceItem>
{
    System.Threading.Tasks.Task<IReadOnlyList<PurchaseInvoiceItem>> ListByInvoiceAsync(Guid invoiceId, System.Threading.CancellationToken ct = default);
}
