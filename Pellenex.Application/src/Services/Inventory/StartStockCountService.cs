/*
 * Starts a new stock count for the session's branch inside a ReadCommitted unit of work. It
 * refuses when the branch already has an open count or when the session's warehouse is not found,
 * and rolls back in each case. Otherwise it inserts an Open count with a generated code and the
 * clock's UTC time, commits, and returns the new id. Exceptions are logged, rolled back and
 * returned as a generic unexpected failure rather than rethrown.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>
/// Fiili stok sayımını başlatır.
/// </summary>
public sealed class StartStockCountService
{
    private readonly IUnitOfWork _uow;
    private readonly IStockCountRepository _counts;
    private readonly IWarehouseRepository _warehouses;
    private readonly IPosSession _session;
    private readonly ISaleNumberGenerator _numbers;
    private readonly IClock _clock;
    private readonly ILogger<StartStockCountService> _logger;

    public StartStockCountService(
        IUnitOfWork uow,
        IStockCountRepository counts,
        IWarehouseRepository warehouses,
        IPosSession session,
        ISaleNumberGenerator numbers,
        IClock clock,
        ILogger<StartStockCountService> logger)
    {
        _uow = uow;
        _counts = counts;
        _warehouses = warehouses;
        _session = session;
        _numbers = numbers;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<Guid>> ExecuteAsync(
        string? name = null, string? note = null, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // Aynı şubede eşzamanlı iki aktif sayımı engelle.
            var open = await _counts.GetOpenByBranchAsync(_session.BranchId, ct);
            // An open count for the branch ends the call as a validation failure; the transaction
            // is rolled back before returning because nothing has been written yet.
            if (open is not null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<Guid>(Error.Validation("Devam eden bir sayım var"));
            }

            var warehouse = await _warehouses.GetByIdAsync(_session.WarehouseId, ct);
            if (warehouse is null)
            {
                await _uow.RollbackAsync(ct);
                return Result.Failure<Guid>(Error.NotFound("Depo"));
            }

            // Başlangıç anı.
            var startedAt = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

            // A blank or whitespace-only name or note is stored as null, and anything else is
            // trimmed, so "  Shelf A " becomes "Shelf A". The creator and updater fall back to
            // Guid.Empty when the session has no user.
            var count = new StockCount
            {
                BranchId = _session.BranchId,
                WarehouseId = warehouse.Id,
                Code = _numbers.NextStockCount(),
                Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                Status = StockCountStatus.Open,
                StartedAtUtc = startedAt,
                CreatedBy = _session.UserId ?? Guid.Empty,
                UpdatedBy = _session.UserId ?? Guid.Empty
            };

            await _counts.InsertAsync(count, ct);
            await _uow.CommitAsync(ct);

            return Result.Success(count.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok sayımı başlatılamadı.");
            // Rollback takes CancellationToken.None so it still runs when the caller's token was
            // cancelled, since a cancellation exception is also caught here.
            await _uow.RollbackAsync(CancellationToken.None);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }
}
