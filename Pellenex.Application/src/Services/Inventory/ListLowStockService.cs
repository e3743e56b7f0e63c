/*
 * Reads low-stock rows from the reporting repository, optionally for one branch, and maps them to
 * LowStockDto. The query runs inside a unit-of-work transaction that is always rolled back because
 * nothing is written. Errors are logged when a logger exists and come back as a generic failed
 * Result.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>Kritik stok listesini okur.</summary>
public sealed class ListLowStockService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger _logger;

    public ListLowStockService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<ListLowStockService>? logger = null)
    {
        // The logger is optional and may be null, hence the null-conditional call when logging.
        _logger    = logger;
        _uow       = uow;
        _reporting = reporting;
    }

    public async Task<Result<IReadOnlyList<LowStockDto>>> ExecuteAsync(
        Guid? branchId = null, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct);
        try
        {
            var rows = await _reporting.GetLowStockAsync(branchId, ct);
            // Rollback ends the read-only transaction; there is nothing to commit.
            await _uow.RollbackAsync(ct);
            return Result.Success<IReadOnlyList<LowStockDto>>(rows
                .Select(x => new LowStockDto(x.ProductId, x.ProductName, x.Quantity, x.ReorderLevel))
                .ToList());
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ListLowStockService beklenmeyen hata.");
            // CancellationToken.None lets the rollback run even when cancellation caused the
            // exception.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<IReadOnlyList<LowStockDto>>(Error.UnexpectedGeneric());
        }
    }
}
