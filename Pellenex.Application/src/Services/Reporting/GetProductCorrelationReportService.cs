/*
 * Builds a report of product pairs sold together for a local date range, optionally narrowed to
 * one product, branch or cash session. ExecuteAsync first rejects ranges that are too long and
 * clamps its paging inputs. It then opens a read-committed unit of work and lets
 * ReportPeriodResolver turn the local dates and timezone into a UTC window. The repository rows
 * are mapped into the result DTO, and the transaction is always rolled back in finally, so the
 * work is read-only.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetProductCorrelationReportService
{
    /// <summary>
    /// Upper bound for limit. Larger requests are cut down to this value rather than rejected.
    /// </summary>
    public const int MaxLimit = 200;
    public const int DefaultMinTogetherCount = 2;
    // Korelasyon için dönem üst sınırı.
    public const int MaxRangeDays = 366;

    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetProductCorrelationReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetProductCorrelationReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetProductCorrelationReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<ProductCorrelationReportDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? productId = null,
        Guid? branchId = null,
        int limit = 50,
        int minTogetherCount = DefaultMinTogetherCount,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        // This check runs before the transaction opens, so a rejected range costs no database
        // work. The difference is counted in whole days: endpoints 366 days apart pass, and
        // endpoints 367 days apart fail.
        if (toLocal.DayNumber - fromLocal.DayNumber > MaxRangeDays)
            return Result.Failure<ProductCorrelationReportDto>(Error.Validation(
                $"Korelasyon raporu en fazla {MaxRangeDays} günlük dönem için alınabilir"));

        // Clamping examples: a limit of 0 or -5 becomes 50, a limit of 500 becomes 200, and a
        // minTogetherCount of 0 becomes 1.
        if (limit <= 0) limit = 50;
        if (limit > MaxLimit) limit = MaxLimit;
        if (minTogetherCount < 1) minTogetherCount = 1;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var windowResult = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            if (windowResult.IsFailure) return Result.Failure<ProductCorrelationReportDto>(windowResult.Error);
            var window = windowResult.Value;

            // The session filter comes from the resolved window's CashSessionId, not from the
            // caller's argument, so it matches the window the resolver produced.
            var rows = await _reporting
                .GetProductCorrelationsAsync(window.StartUtc, window.EndUtc, limit, minTogetherCount, productId, branchId,
                    window.CashSessionId, ct)
                .ConfigureAwait(false);

            var dto = new ProductCorrelationReportDto(window.FromLocal, window.ToLocal, window.TimezoneId,
                rows.Select(x => new ProductCorrelationDto(x.ProductAId, x.ProductA, x.ProductBId, x.ProductB,
                    x.TogetherCount, x.ProductASaleCount, x.Confidence)).ToList());
            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            // Any exception is logged with the requested local dates and becomes a generic
            // unexpected error. The rollback in finally still runs.
            _logger.LogError(ex, "Ürün korelasyon raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<ProductCorrelationReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
