using System;
using System.Collections.Generic;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن کارهای چاپ صف‌بندی‌شده (<see cref="IRepository{TEntity}"/>).</summary>
public interface IPrintJobRepository : IRepository<PrintJob>
{
    /// <summary>
    /// limit caps how many jobs come back; the list may hold fewer, or none.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<PrintJob>> ClaimQueuedAsync(DateTime nowUtc, int limit, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// The stale window is given as a TimeSpan together with nowUtc instead of as a ready cutoff
    /// time.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<PrintJob>> RecoverStaleSendingAsync(DateTime nowUtc, TimeSpan staleAfter, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Reads the jobs of one source; ListBySourceForUpdateAsync below is the variant meant for
    /// changing their status.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<PrintJob>> ListBySourceAsync(Guid sourceId, System.Threading.CancellationToken ct = default);
    /// <summary>کارهای یک منبع را با قفل به‌روزرسان برای تغییر وضعیت‌شان برمی‌گرداند.</summary>
    System.Threading.Tasks.Task<IReadOnlyList<PrintJob>> ListBySourceForUpdateAsync(Guid sourceId, System.Threading.CancellationToken ct = default);
    /// <summary>یک صفحهٔ کارها برای پایش، با فیلتر وضعیت و بازهٔ زمانی.</summary>
    System.Threading.Tasks.Task<IReadOnlyList<PrintJob>> ListPageAsync(Guid branchId, string? status, DateTime? fromUtc, DateTime? toUtc, int offset, int limit, System.Threading.CancellationToken ct = default);
    /// <summary>شمار هر وضعیت برای پایش.</summary>
    System.Threading.Tasks.Task<IReadOnlyDictionary<string, int>> SummaryAsync(Guid branchId, System.Threading.CancellationToken ct = default);
    /// <summary>شمار هشدارهای پایش.</summary>
    System.Threading.Tasks.Task<IReadOnlyDictionary<string, int>> CountAlertsAsync(Guid? branchId, DateTime nowUtc, System.Threading.CancellationToken ct = default);
    /// <summary>همهٔ کارهای در حالت‌های داده‌شده را یک‌باره حل‌شده علامت می‌زند و شمار آن‌ها را برمی‌گرداند.</summary>
    System.Threading.Tasks.Task<int> ResolveAllAsync(Guid branchId, IReadOnlyList<string> statuses, Guid? userId, string? resolution, DateTime nowUtc, System.Threading.CancellationToken ct = default);
}
