/*
 * Deletes a table only when it exists and has no open sale, doing both checks and the delete in
 * one read-committed unit of work. The delete goes through the repository's SoftDeleteAsync. The
 * caller gets a Result: NotFound for an unknown id, a validation error while a sale is open, a
 * generic error on an exception, or true on success.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

public sealed class DeleteTableService
{
    private readonly Pellenex.Application.Abstractions.Repositories.ISaleRepository _sales;

    private readonly ILogger<DeleteTableService> _logger;
    private readonly ITableRepository _tables;
    private readonly IUnitOfWork _uow;

    public DeleteTableService(IUnitOfWork uow, ITableRepository tables, ISaleRepository sales, ILogger<DeleteTableService> logger)
    {
        _uow = uow;
        _tables = tables;
        _sales = sales;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        // The checks and the delete share one transaction, so an open sale can't slip in between
        // them.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Each failed check rolls back the open transaction before returning.
            if (await _tables.GetByIdAsync(id, ct).ConfigureAwait(false) is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Masa bulunamadı"));
            }

            // Any open sale found for this table blocks the delete.
            if (await _sales.FindOpenByTableAsync(id, ct).ConfigureAwait(false) is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Bu masada açık adisyon var, silinemez"));
            }

            await _tables.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Masa silindi: {Id}", id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Masa silinirken hata: {Id}", id);
            // CancellationToken.None keeps the rollback running even if the failure was a
            // cancellation of ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
