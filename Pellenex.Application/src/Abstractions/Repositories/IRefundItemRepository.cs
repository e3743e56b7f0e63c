using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن ردیف‌های برگشت فروش
/// <see cref="IRepository{TEntity}"/>
/// </summary>
public interface IRefundItemRepository : IRepository<RefundItem>
{
    /// <summary>
    /// Rows of one refund; the list may be empty.
    /// </summary>
    Task<IReadOnlyList<RefundItem>> ListByRefundAsync(Guid refundId, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// جمع مقدار پس‌داده‌شدهٔ هر ردیف فروش یک فروش.
    /// </summary>
    Task<Dictionary<Guid, decimal>> SumRefundedQuantityBySaleAsync(Guid originalSaleId, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// جمع‌های برگشتی به تفکیک ردیف فروش یک فروش.
    /// </summary>
    Task<Dictionary<Guid, RefundItemTotals>> SumRefundedTotalsBySaleAsync(Guid originalSaleId, System.Threading.CancellationToken ct = default);
}
