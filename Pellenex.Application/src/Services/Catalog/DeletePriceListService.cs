/*
 * Soft-deletes a price list together with its prices in one ReadCommitted transaction. Missing and
 * default lists are refused through FailAsync, which rolls back and wraps the error. Otherwise the
 * prices are soft-deleted first, then the list, and then the transaction commits. Any exception is
 * rolled back, logged and returned as a generic unexpected error.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Fiyat listesi soft-delete. Varsayılan liste silinemez; listenin altındaki
/// fiyatlar da aynı transaction içinde soft-delete edilir.
/// </summary>
public sealed class DeletePriceListService
{
    private readonly IUnitOfWork _uow;
    private readonly IPriceListRepository _lists;
    private readonly IPriceRepository _prices;
    private readonly ILogger<DeletePriceListService> _logger;

    public DeletePriceListService(IUnitOfWork uow, IPriceListRepository lists, IPriceRepository prices, ILogger<DeletePriceListService> logger)
    {
        _uow = uow;
        _lists = lists;
        _prices = prices;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var list = await _lists.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (list is null)
            {
                return await FailAsync<bool>(Error.NotFound("Fiyat listesi"), ct);
            }

            if (list.IsDefault)
            {
                return await FailAsync<bool>(Error.Validation("Varsayılan liste silinemez"), ct);
            }

            // Both deletes share the transaction, so if either one throws, the rollback in the
            // catch leaves neither applied.
            await _prices.SoftDeleteByPriceListAsync(id, ct).ConfigureAwait(false);
            await _lists.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Fiyat listesi silindi: {Name} ({Id})", list.Name, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            // Rollback is given CancellationToken.None so that it still runs when ct has already
            // been cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Fiyat listesi silinirken hata: {Id}", id);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Shared refusal path: it rolls back the open transaction with the caller's token, then
    /// returns the error as a failed Result of T.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
