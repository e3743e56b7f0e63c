using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Loyalty;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن تخفیف‌های اعمال‌شده روی فروش
/// </summary>
public interface ISaleDiscountRepository
{
    /// <summary>
    /// This interface does not extend IRepository and has no update method.
    /// </summary>
    Task InsertAsync(SaleDiscount discount, CancellationToken ct = default);
    Task<IReadOnlyList<SaleDiscount>> ListBySaleAsync(Guid saleId, CancellationToken ct = default);
    /// <summary>
    /// Deletes by id and records the acting user, which may be null.
    /// </summary>
    Task DeleteAsync(Guid id, Guid? actorUserId, CancellationToken ct = default);

    /// <summary>
    /// خلاصهٔ استفاده از هر کمپین در بازه.
    /// </summary>
    Task<IReadOnlyList<CampaignUsageRow>> SummarizeCampaignsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
