/*
 * Soft-deletes one income or expense entry inside a ReadCommitted unit of work. The entry is
 * loaded, flagged IsDeleted with the session user recorded as UpdatedBy, then updated and
 * committed. A missing id rolls back and returns NotFound. Any exception rolls back with
 * CancellationToken.None and returns a generic unexpected error.
 */
namespace Pellenex.Application.Services.Finance;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Finance;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

/// <summary>
/// Gelir/gider kaydını tek bir işlem içinde soft-delete ile siler.
/// </summary>
public sealed class DeleteIncomeExpenseEntryService
{
    private readonly IUnitOfWork _uow;
    private readonly IIncomeExpenseEntryRepository _entries;
    private readonly IPosSession _session;
    private readonly ILogger<DeleteIncomeExpenseEntryService> _logger;

    public DeleteIncomeExpenseEntryService(
        IUnitOfWork uow,
        IIncomeExpenseEntryRepository entries,
        IPosSession session,
        ILogger<DeleteIncomeExpenseEntryService> logger)
    {
        _uow = uow;
        _entries = entries;
        _session = session;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var entry = await _entries.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (entry is null)
            {
                return await FailAsync<bool>(Error.NotFound("Gelir/gider kaydı"), ct);
            }

            // The row is kept and only flagged, so the entry stays in storage. Success always
            // carries true, and failure shows only through the Result.
            entry.IsDeleted = true;
            entry.UpdatedBy = _session.UserId ?? Guid.Empty;

            await _entries.UpdateAsync(entry, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Gelir/gider kaydı silindi: {Id}", id);

            return Result.Success(true);
        }
        catch (Exception exception)
        {
            // The rollback ignores the caller's token, so a cancelled request still releases the
            // transaction.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(exception, "Gelir/gider kaydı silinemedi: {Id}", id);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back with the caller's token before wrapping the error; used for rejections found
    /// inside the try block.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Failure<T>(error);
    }
}
