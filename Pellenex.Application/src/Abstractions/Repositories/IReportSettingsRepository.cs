using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن تنظیمات گزارش (سراسری و به‌ازای شعبه).</summary>
public interface IReportSettingsRepository
{
    /// <summary>تنظیم مؤثر برای شعبهٔ داده‌شده.</summary>
    Task<ReportSettingsRow> GetEffectiveAsync(Guid? branchId, CancellationToken ct = default);

    /// <summary>تنظیم همین حوزه، بی‌افتادن به سراسری.</summary>
    Task<ReportSettingsRow> GetByScopeAsync(Guid? branchId, CancellationToken ct = default);

    /// <summary>
    /// Insert and update are separate; the caller decides which one applies.
    /// </summary>
    Task InsertAsync(ReportSettingsRow row, CancellationToken ct = default);
    Task UpdateAsync(ReportSettingsRow row, CancellationToken ct = default);
}
