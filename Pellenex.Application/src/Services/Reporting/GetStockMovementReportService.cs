/*
 * Lists stock movements for a local date range, optionally for one product or branch, capped at
 * MaxRows. It resolves the UTC window through ReportPeriodResolver inside a read-committed unit of
 * work that is always rolled back. It then fetches up to MaxRows movements and flags the report as
 * limited when the cap is reached.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

public sealed class GetStockMovementReportService
{
    /// <summary>
    /// The same constant caps the query and drives the IsLimited flag, so the two stay consistent
    /// when it changes.
    /// </summary>
    private const int MaxRows = 500;
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetStockMovementReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetStockMovementReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetStockMovementReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<StockMovementReportDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? productId = null,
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
            if (windowResult.IsFailure) return Result.Failure<StockMovementReportDto>(windowResult.Error);
            var window = windowResult.Value;

            // The cash session id only shapes the resolved window. The movement query itself
            // receives no session filter.
            var rows = await _reporting
                .GetStockMovementsAsync(window.StartUtc, window.EndUtc, productId, branchId, MaxRows, ct)
                .ConfigureAwait(false);

            // IsLimited is true whenever the row count reaches 500. This includes a result of
            // exactly 500 rows even when no further rows exist.
            var dto = new StockMovementReportDto(
                window.FromLocal,
                window.ToLocal,
                window.TimezoneId,
                rows.Select(x => new StockMovementDto(x.OccurredAtUtc, x.ProductName, x.Type, x.Quantity,
                    x.UnitCost, x.RefDocumentType)).ToList(),
                IsLimited: rows.Count >= MaxRows);

            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            // Failures are logged with the requested dates and reported as a generic unexpected
            // error. The rollback still runs.
            _logger.LogError(ex, "Stok hareket raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<StockMovementReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
