/*
 * Moves an open stock count to Cancelled inside one unit-of-work transaction without touching any
 * stock level or movement. ExecuteAsync locks the count row, checks that it exists and is still
 * Open, then sets the status and the user who changed it before committing. Every failure path
 * rolls back and returns a failed Result instead of throwing.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>
/// Sayımı iptal eder (<c>Open</c> → <c>Cancelled</c>) — stok etkilenmez.
/// </summary>
public sealed class CancelStockCountService
{
    private readonly IUnitOfWork _uow;
    private readonly IStockCountRepository _counts;
    private readonly IPosSession _session;
    private readonly ILogger _logger;

    public CancelStockCountService(
        IUnitOfWork uow,
        IStockCountRepository counts,
        IPosSession session,
        ILogger<CancelStockCountService>? logger = null)
    {
        _uow       = uow;
        _counts    = counts;
        _session   = session;
        // The logger is optional and may be null, which is why the error path logs through a
        // null-conditional call.
        _logger    = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid countId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct);
        try
        {
            // Reading with a row lock keeps a concurrent complete or cancel from changing the same
            // count between the status check and the update.
            var count = await _counts.GetForUpdateAsync(countId, ct);
            if (count is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<bool>(Error.NotFound("Stok sayımı"));
            }
            // Only Open counts can be cancelled; a Completed or already Cancelled count is
            // rejected, so a repeated cancel fails here.
            if (count.Status != StockCountStatus.Open)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<bool>(Error.Validation("Sayım açık değil"));
            }

            count.Status      = StockCountStatus.Cancelled;
            count.UpdatedBy   = _session.UserId;
            await _counts.UpdateAsync(count, ct);
            await _uow.CommitAsync(ct);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "CancelStockCountService beklenmeyen hata.");
            // CancellationToken.None lets the rollback still run when the failure came from the
            // caller's token being cancelled.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
