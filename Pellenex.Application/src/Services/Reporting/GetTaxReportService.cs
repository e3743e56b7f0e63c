/*
 * Builds a tax breakdown report for a local date range. It opens a read-committed unit of work and
 * resolves the dates, timezone and optional cash session into a UTC window. It then fetches
 * per-rate rows from the reporting repository and sums their base and tax amounts into totals.
 * Nothing is committed, and any exception is logged and returned as a generic failure.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// KDV (Value-Added-Tax) Breakdown raporu — oran bazında matrah ve vergi tutarları ile toplamları.
/// </summary>
public sealed class GetTaxReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetTaxReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetTaxReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetTaxReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        // Falls back to the shared default resolver when none is injected.
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<TaxReportDto>> ExecuteAsync(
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
            var window = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, null, ct)
                .ConfigureAwait(false);
            // Resolver failures are returned unchanged, and the finally block still rolls back.
            if (window.IsFailure) return Result.Failure<TaxReportDto>(window.Error);
            var r = window.Value;

            // The cash session passed here is the one the resolver returned, while branchId is
            // passed exactly as the caller gave it.
            var rows = await _reporting.GetTaxBreakdownAsync(
                r.StartUtc, r.EndUtc, branchId, r.CashSessionId, ct).ConfigureAwait(false);

            // With no rows, the list is empty and both totals are 0. Rows (base 100, tax 18) and
            // (50, 5) give totals of 150 and 23.
            var dto = new TaxReportDto(
                r.FromLocal, r.ToLocal, r.TimezoneId,
                rows.Select(x => new TaxRateDto(x.Rate, x.Base, x.Tax)).ToList(),
                rows.Sum(x => x.Base),
                rows.Sum(x => x.Tax));

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "KDV raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            // Callers get only a generic error, and the exception details stay in the log.
            return Result.Failure<TaxReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            // Runs on success, failure and exception alike.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
