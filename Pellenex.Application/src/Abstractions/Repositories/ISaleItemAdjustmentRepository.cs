/*
 * Declares storage for quantity and price edits on recorded sale lines, with lookup by request id
 * and a listing per sale.
 */
using System;
using System.Collections.Generic;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن ویرایش مقدار/قیمت ردیف فروش ثبت‌شده (<see cref="IRepository{TEntity}"/>): ممیزی + idempotency.</summary>
public interface ISaleItemAdjustmentRepository : IRepository<SaleItemAdjustment>
{
    /// <summary>
    /// Looking up by request id lets callers find an edit already recorded for the same request
    /// before writing a new one.
    /// </summary>
    System.Threading.Tasks.Task<SaleItemAdjustment?> FindByRequestIdAsync(Guid requestId, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<IReadOnlyList<SaleItemAdjustmentView>> ListBySaleAsync(Guid saleId, System.Threading.CancellationToken ct = default);
}
