/*
 * Builds an hourly sales heatmap for a local date range. ReportPeriodResolver turns the range,
 * time zone, branch and cash session into a UTC window, and ISalesHeatmapRepository returns
 * weekday-by-hour cells for that window. The cells are folded into 24 hour rows with averages and
 * totals, and are also returned per weekday. All work runs in a read-committed unit of work that
 * is rolled back on every path.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Saatlik yoğunluk haritası. Repository'den gelen hücreleri 0-23 saat başlığına başlayarak
/// 24 elemanlı listeye normalize eder — eksik saatler <c>SalesCount=0, Revenue=0</c> olarak doldurulur.
/// </summary>
public sealed class GetHourlyHeatmapService
{
    private readonly IUnitOfWork _uow;
    private readonly ISalesHeatmapRepository _heatmap;
    private readonly ILogger<GetHourlyHeatmapService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetHourlyHeatmapService(
        IUnitOfWork uow,
        ISalesHeatmapRepository heatmap,
        ILogger<GetHourlyHeatmapService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _heatmap = heatmap;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<HourlyHeatmapDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId = null,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        // Opened before the calls below and never committed, because the finally block rolls it
        // back on every path.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var windowResult = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            // A resolver failure is passed through with its own error, and the cell query is
            // skipped; the rollback still runs.
            if (windowResult.IsFailure) return Result.Failure<HourlyHeatmapDto>(windowResult.Error);
            var window = windowResult.Value;

            // Uses the resolved UTC bounds, time zone id and cash session id, but passes the
            // caller's branchId as given.
            var cells = await _heatmap
                .GetCellsAsync(window.StartUtc, window.EndUtc, window.TimezoneId, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            // Every hour from 0 to 23 gets a row even when it has no cells. For example, hour 9
            // cells for Monday (3 sales, 30) and Tuesday (1 sale, 10) merge into 4 sales, revenue
            // 40 and an average ticket of 10, while an hour with no cells gets 0, 0, 0.
            var hours = Enumerable.Range(0, 24)
                .Select(h =>
                {
                    var bucket = cells.Where(c => c.Hour == h);
                    var count = bucket.Sum(c => c.SalesCount);
                    var rev = bucket.Sum(c => c.Revenue);
                    return new HeatmapHourDto(
                        Hour: h,
                        SalesCount: count,
                        Revenue: rev,
                        AverageTicket: count > 0 ? rev / count : 0m);
                })
                .ToList();

            // Totals are summed from the 24 hour rows, so a cell whose Hour lies outside 0 to 23
            // appears in Cells but adds nothing to the totals.
            var totalSales = hours.Sum(h => h.SalesCount);
            var totalRevenue = hours.Sum(h => h.Revenue);

            return Result.Success(new HourlyHeatmapDto(
                FromDate: window.FromLocal,
                ToDate: window.ToLocal,
                TimezoneId: window.TimezoneId,
                Hours: hours,
                Cells: cells.Select(c => new HeatmapCellDto(c.Weekday, c.Hour, c.SalesCount, c.Revenue)).ToList(),
                TotalSalesCount: totalSales,
                TotalRevenue: totalRevenue,
                AverageTicket: totalSales > 0 ? totalRevenue / totalSales : 0m));
        }
        catch (Exception ex)
        {
            // Logs the error with the caller's local dates and returns a generic error instead of
            // the exception.
            _logger.LogError(ex, "Saatlik yoğunluk raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<HourlyHeatmapDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}

public sealed record HeatmapHourDto(int Hour, int SalesCount, decimal Revenue, decimal AverageTicket);
public sealed record HeatmapCellDto(int Weekday, int Hour, int SalesCount, decimal Revenue);
public sealed record HourlyHeatmapDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<HeatmapHourDto> Hours,
    IReadOnlyList<HeatmapCellDto> Cells,
    int TotalSalesCount,
    decimal TotalRevenue,
    decimal AverageTicket);
