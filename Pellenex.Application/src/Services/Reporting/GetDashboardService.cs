/*
 * Gathers the management dashboard. It works out today's business date from the clock, the time
 * zone and the branch's business-day start. From that date it builds today, month-to-date and
 * 30-day chart windows. It then queries those windows plus due payments, recent sales and the
 * low-stock count. Chart rows are expanded to one entry per day, so days without sales still
 * appear. Queries run inside a unit of work that is rolled back in finally.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetDashboardService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly IClock _clock;
    private readonly ILogger<GetDashboardService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetDashboardService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        IClock clock,
        ILogger<GetDashboardService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _clock = clock;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<DashboardReportDto>> ExecuteAsync(
        string timezoneId,
        Guid? branchId = null,
        CancellationToken ct = default)
    {
        TimeZoneInfo tz;
        // A blank zone falls back to Europe/Istanbul. An unknown or invalid zone returns a
        // validation failure before any unit of work is begun.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timezoneId) ? "Europe/Istanbul" : timezoneId); }
        catch (TimeZoneNotFoundException) { return Result.Failure<DashboardReportDto>(global::Pellenex.Shared.Errors.Error.Validation("Geçersiz saat dilimi: " + timezoneId)); }
        catch (InvalidTimeZoneException) { return Result.Failure<DashboardReportDto>(global::Pellenex.Shared.Errors.Error.Validation("Geçersiz saat dilimi: " + timezoneId)); }

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The branch's business-day start, in minutes, feeds every date calculation below, so
            // today, the month and the chart share one day boundary.
            var businessStartMinutes = await _periods.GetBusinessDayStartMinutesAsync(branchId, ct).ConfigureAwait(false);
            // Utc kind is forced on the clock value so the business-date calculation treats it as
            // UTC whatever Kind it carried.
            var nowUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            var today = PeriodResolver.BusinessDateOf(nowUtc, tz, businessStartMinutes);

            var monthStart = new DateOnly(today.Year, today.Month, 1);
            // Going back 29 days and including today gives 30 days, matching the 30 chart entries
            // generated below.
            var chartStart = today.AddDays(-29);
            var todayRange = PeriodResolver.Resolve(today, today, tz.Id, businessStartMinutes);
            var monthRange = PeriodResolver.Resolve(monthStart, today, tz.Id, businessStartMinutes);
            var chartRange = PeriodResolver.Resolve(chartStart, today, tz.Id, businessStartMinutes);
            // All three windows are resolved before any failure is checked. The first failure in
            // today, month, chart order decides the error returned.
            if (todayRange.IsFailure) return Result.Failure<DashboardReportDto>(todayRange.Error!);
            if (monthRange.IsFailure) return Result.Failure<DashboardReportDto>(monthRange.Error!);
            if (chartRange.IsFailure) return Result.Failure<DashboardReportDto>(chartRange.Error!);

            var todayAggregate = await _reporting.GetDailyAggregateAsync(todayRange.Value!.StartUtc, todayRange.Value.EndUtc, branchId, ct: ct).ConfigureAwait(false);
            var monthAggregate = await _reporting.GetDailyAggregateAsync(monthRange.Value!.StartUtc, monthRange.Value.EndUtc, branchId, ct: ct).ConfigureAwait(false);
            // Refund amounts are read separately for today and for the month, and become the third
            // value of each KPI.
            var refunds = await _reporting.GetDashboardRefundSummaryAsync(todayRange.Value.StartUtc, todayRange.Value.EndUtc, branchId, ct: ct).ConfigureAwait(false);
            var monthRefunds = await _reporting.GetDashboardRefundSummaryAsync(monthRange.Value.StartUtc, monthRange.Value.EndUtc, branchId, ct: ct).ConfigureAwait(false);
            var dailyRows = await _reporting.GetDashboardDailyRevenueAsync(chartRange.Value!.StartUtc, chartRange.Value.EndUtc, tz.Id, branchId, businessStartMinutes, ct).ConfigureAwait(false);
            // Due payments span from today to seven days ahead.
            var duePayments = await _reporting.GetDashboardDuePaymentsAsync(today, today.AddDays(7), branchId, ct).ConfigureAwait(false);
            var recentSales = await _reporting.GetDashboardRecentSalesAsync(10, branchId, ct).ConfigureAwait(false);
            var lowStockItems = await _reporting.CountLowStockAsync(branchId, ct).ConfigureAwait(false);

            // ToDictionary throws if the same date appears twice, and that exception ends in the
            // catch block as a generic failure.
            var revenueByDate = dailyRows.ToDictionary(r => r.Date, r => r.Revenue);
            // Entry i is chartStart plus i. If the repository returns only 3 dates, the list still
            // has 30 entries, with 0 revenue on the other 27.
            var dailyRevenue = Enumerable.Range(0, 30)
                .Select(i => chartStart.AddDays(i))
                .Select(date => new DashboardDailyRevenueDto(date, revenueByDate.TryGetValue(date, out var revenue) ? revenue : 0m))
                .ToList();

            var dto = new DashboardReportDto(
                new DashboardKpiDto(todayAggregate.SalesCount, todayAggregate.TotalRevenue, refunds.Amount),
                new DashboardKpiDto(monthAggregate.SalesCount, monthAggregate.TotalRevenue, monthRefunds.Amount),
                dailyRevenue,
                duePayments.Select(p => new DashboardDuePaymentDto(p.SupplierName, p.InvoiceNo, p.DueDate, p.GrandTotal)).ToList(),
                recentSales.Select(s => new DashboardRecentSaleDto(s.Number, s.GrandTotal, s.Status, DateTime.SpecifyKind(s.CreatedAtUtc, DateTimeKind.Utc))).ToList(),
                lowStockItems);

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yönetici paneli verileri alınırken hata oluştu.");
            return Result.Failure<DashboardReportDto>(global::Pellenex.Shared.Errors.Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
