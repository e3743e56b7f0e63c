/*
 * Builds a per-cashier performance report for a local date range. The period resolver turns the
 * dates, time zone, branch and optional cash session into a UTC window, and the repository returns
 * one row per cashier for that window. Each row is mapped to a DTO with an average sale value
 * added. The unit of work is rolled back in the finally block on every exit path, and any
 * exception is logged and returned as a generic failure.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetCashierReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetCashierReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetCashierReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetCashierReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        // When no resolver is injected, the shared default instance is used.
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<CashierReportDto>> ExecuteAsync(
        DateOnly fromLocal, DateOnly toLocal, string timezoneId,
        Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var resolved = await _periods.ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct).ConfigureAwait(false);
            // This early return still passes through the finally block, so the unit of work begun
            // above is rolled back.
            if (resolved.IsFailure) return Result.Failure<CashierReportDto>(resolved.Error!);
            var window = resolved.Value!;

            // The cash session filter comes from the resolved window, not the raw argument.
            var rows = await _reporting.GetCashierPerformanceAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct).ConfigureAwait(false);
            var dtos = rows.Select(c =>
            {
                // The average per sale falls back to 0 when there are no sales, which avoids
                // dividing by zero. For example, 250 revenue over 4 sales gives 62.5.
                var avg = c.SalesCount > 0 ? c.Revenue / c.SalesCount : 0m;
                return new CashierPerfDto(c.Name, c.SalesCount, c.Revenue, avg, c.RefundAmount);
            }).ToList();

            return Result.Success(new CashierReportDto(window.FromLocal, window.ToLocal, window.TimezoneId, dtos));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kasiyer raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<CashierReportDto>(global::Pellenex.Shared.Errors.Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
