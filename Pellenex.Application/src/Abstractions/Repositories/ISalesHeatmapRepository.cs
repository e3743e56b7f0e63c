/*
 * Declares the read contract for heatmap cells over a UTC window, with an IANA time zone name and
 * optional branch and cash session filters.
 */
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Satış yoğunluk haritası ham sayım satırlarına erişim.</summary>
public interface ISalesHeatmapRepository
{
    Task<IReadOnlyList<HeatmapCell>> GetCellsAsync(
        DateTime startUtc,
        DateTime endUtc,
        string ianaTz,
        Guid? branchId = null,
        Guid? cashSessionId = null,
        CancellationToken ct = default);
}
