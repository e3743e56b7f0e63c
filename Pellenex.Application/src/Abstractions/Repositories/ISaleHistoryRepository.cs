/*
 * Declares paged search of sale history for one branch within a UTC range. Text and amount filters
 * are optional, and offset and limit select the page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن جست‌وجوی تاریخچهٔ فروش
/// </summary>
public interface ISaleHistoryRepository
{
    Task<IReadOnlyList<SaleHistoryRow>> SearchAsync(Guid branchId, DateTime fromUtc, DateTime toUtc, string? search, decimal? amount, int offset, int limit, CancellationToken ct = default);
}
