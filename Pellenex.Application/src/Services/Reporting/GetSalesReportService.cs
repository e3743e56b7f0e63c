/*
 * Builds the sales dashboard for a local date range: totals, payment splits, open-table and credit
 * figures, hourly buckets and the ten best-selling products. After the period resolver turns the
 * local dates into a UTC window, the method reads four things, all inside one read-committed unit
 * of work that is rolled back at the end. These are the daily aggregate, the previous period's
 * revenue for comparison, the hourly aggregate and the top products. The previous-period query is
 * skipped for a shift window and otherwise runs with no cash session filter. The average ticket is
 * derived locally from the daily aggregate.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetSalesReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetSalesReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetSalesReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetSalesReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<SalesReportDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId = null,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var windowResult = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            if (windowResult.IsFailure) return Result.Failure<SalesReportDto>(windowResult.Error);
            var window = windowResult.Value;

            // This aggregate supplies every scalar field of the DTO, and its revenue and sales
            // count also feed the average ticket below.
            var daily = await _reporting
                .GetDailyAggregateAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            // Bir vardiyada çapraz kıyaslanacak bir önceki aralık yoktur.
            decimal prevRevenue = window.IsShift
                ? 0m
                : (await _reporting
                    .GetDailyAggregateAsync(window.PrevStartUtc, window.PrevEndUtc, branchId, null, ct)
                    .ConfigureAwait(false)).TotalRevenue;

            // Hourly buckets are grouped in the resolved timezone, which is why the timezone is
            // passed alongside the UTC bounds.
            var hourly = await _reporting
                .GetHourlyAggregateAsync(window.StartUtc, window.EndUtc, window.TimezoneId, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);
            // The top-products list is fixed at ten entries, regardless of the range length.
            var top = await _reporting
                .GetTopProductsAsync(window.StartUtc, window.EndUtc, 10, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            // Example: revenue of 1,000 over 8 sales gives 125. With zero sales the result is 0
            // instead of a division by zero.
            decimal avgTicket = daily.SalesCount > 0 ? daily.TotalRevenue / daily.SalesCount : 0m;

            var dto = new SalesReportDto(
                window.FromLocal,
                window.ToLocal,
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
                top.Select(t => new TopProductDto(t.Name, t.Quantity, t.Revenue)).ToList());

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the requested dates and mapped to a generic error. The
            // rollback in finally still runs.
            _logger.LogError(ex, "Satış raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<SalesReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
