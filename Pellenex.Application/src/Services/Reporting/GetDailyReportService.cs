/*
 * Assembles a one-day sales report. The single local date is resolved into a UTC window. The
 * repository is then queried for the window's totals, the previous window's revenue, hourly
 * buckets and the top ten products, and the results are folded into one DTO. The unit of work is
 * begun first and rolled back in finally on every exit path. Exceptions are logged and become a
 * generic failure.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetDailyReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetDailyReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetDailyReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetDailyReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<DailyReportDto>> ExecuteAsync(
        DateOnly dateLocal, string timezoneId,
        Guid? branchId = null, Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The same date is passed as both start and end. The resolver may return a shift
            // window, flagged by IsShift, which the later steps handle differently.
            var resolved = await _periods.ResolveAsync(dateLocal, dateLocal, timezoneId, branchId, cashSessionId, ct: ct).ConfigureAwait(false);
            if (resolved.IsFailure) return Result.Failure<DailyReportDto>(resolved.Error!);
            var window = resolved.Value!;

            // The current totals are filtered by the resolved cash session. The previous-window
            // query that follows passes null for the session instead, and in shift mode that query
            // is skipped and the comparison revenue is 0.
            var daily = await _reporting.GetDailyAggregateAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct).ConfigureAwait(false);

            // Pencere/periyot karşılaştırması için önceki pencere (Vardiya modunda gösterilmez).
            decimal prevRevenue = window.IsShift
                ? 0m
                : (await _reporting.GetDailyAggregateAsync(window.PrevStartUtc, window.PrevEndUtc, branchId, null, ct).ConfigureAwait(false)).TotalRevenue;
            // Hourly buckets receive the resolved time zone id along with the same window and
            // filters as the totals.
            var hourly = await _reporting.GetHourlyAggregateAsync(window.StartUtc, window.EndUtc, window.TimezoneId, branchId, window.CashSessionId, ct).ConfigureAwait(false);
            var topProducts = await _reporting.GetTopProductsAsync(window.StartUtc, window.EndUtc, topN: 10, branchId, window.CashSessionId, ct).ConfigureAwait(false);

            // The average ticket for 1,200 revenue over 30 sales is 40. A window with no sales
            // gives 0 rather than dividing by zero.
            var avgTicket = daily.SalesCount > 0 ? daily.TotalRevenue / daily.SalesCount : 0m;
            // In shift mode the reported date is the window's FromLocal. Otherwise it is the
            // requested date.
            var dto = new DailyReportDto(
                window.IsShift ? window.FromLocal : dateLocal,
                window.TimezoneId,
                daily.TotalRevenue,
                prevRevenue,
                avgTicket,
                daily.SalesCount,
                daily.OpenTableCount,
                daily.PendingTableRevenue,
                daily.CreditOutstanding,
                daily.CreditCustomerCount,
                daily.CashSplit,
                daily.CardSplit,
                daily.CreditSplit,
                hourly.Select(h => new HourBucketDto(h.Hour, h.Revenue, h.Sales)).ToList(),
                topProducts.Select(t => new TopProductDto(t.Name, t.Quantity, t.Revenue)).ToList());

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Günlük rapor üretilirken hata: {Date}", dateLocal);
            // Callers get only a generic error, so details of the failure exist only in the log
            // entry above.
            return Result.Failure<DailyReportDto>(global::Pellenex.Shared.Errors.Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
