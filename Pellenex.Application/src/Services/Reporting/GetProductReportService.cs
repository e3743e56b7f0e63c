/*
 * Builds a product sales report for a local date range, with per-product rows capped by a limit
 * and per-category totals. ExecuteAsync is a shortcut that fixes the limit at 50 and delegates to
 * ExecuteWithLimitAsync. That method opens a read-committed unit of work and resolves the UTC
 * window through ReportPeriodResolver. It then runs the product query and the category query one
 * after the other, using the same window, branch and session filters, and maps both into one DTO.
 * The unit of work is always rolled back, so nothing is written.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetProductReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetProductReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetProductReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetProductReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public Task<Result<ProductReportDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId = null,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
        => ExecuteWithLimitAsync(fromLocal, toLocal, timezoneId, branchId, 50, cashSessionId, ct);

    /// <summary>
    /// The limit goes to the product query unchanged. The category query takes no limit.
    /// </summary>
    public async Task<Result<ProductReportDto>> ExecuteWithLimitAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId,
        int limit,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var windowResult = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            // A resolver failure is returned as it is, before any sales query runs.
            if (windowResult.IsFailure) return Result.Failure<ProductReportDto>(windowResult.Error);
            var window = windowResult.Value;

            // Both queries take the session filter from the resolved window rather than from the
            // cashSessionId argument.
            var products = await _reporting
                .GetProductSalesAsync(window.StartUtc, window.EndUtc, limit, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);
            var categories = await _reporting
                .GetCategorySalesAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            var dto = new ProductReportDto(
                window.FromLocal,
                window.ToLocal,
                window.TimezoneId,
                products.Select(p => new ProductSalesDto(p.Name, p.Quantity, p.NetRevenue, p.UnitCost, p.TotalCost, p.Profit)).ToList(),
                categories.Select(c => new CategorySalesDto(c.Name, c.SalesCount, c.Quantity, c.NetRevenue, c.TotalCost, c.Profit)).ToList());

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the requested local dates and turned into a generic
            // unexpected error. The finally block still rolls back.
            _logger.LogError(ex, "Ürün raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<ProductReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
