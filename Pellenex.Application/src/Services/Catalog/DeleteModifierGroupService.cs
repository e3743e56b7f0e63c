/*
 * Deletes a modifier group inside one ReadCommitted unit-of-work transaction. It first confirms
 * the group exists, then removes the group's product links and calls SoftDeleteAsync on each
 * option the repository lists for the group. Finally it soft-deletes the group itself and commits.
 * A missing group rolls back and yields NotFound. An exception inside the transaction rolls back,
 * is logged with the group id, and is returned as an Unexpected failure.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Microsoft.Extensions.Logging;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Seçenek grubunu siler (soft delete): grubun <c>ProductModifierGroup</c> bağları hard
/// delete edilir ve grubun seçenekleri soft delete edilir; hepsi tek işlemde.
/// </summary>
public sealed class DeleteModifierGroupService
{
    private readonly IUnitOfWork _uow;
    private readonly IModifierGroupRepository _groups;
    private readonly IModifierOptionRepository _options;
    private readonly IProductModifierGroupRepository _links;
    private readonly ILogger<DeleteModifierGroupService> _logger;

    public DeleteModifierGroupService(
        IUnitOfWork uow,
        IModifierGroupRepository groups,
        IModifierOptionRepository options,
        IProductModifierGroupRepository links,
        ILogger<DeleteModifierGroupService> logger)
    {
        _uow = uow;
        _groups = groups;
        _options = options;
        _links = links;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        // The transaction is opened before the lookup so that the existence check and every
        // deletion commit or roll back together.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var group = await _groups.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (group is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Seçenek grubu"));
            }

            await _links.DeleteByGroupAsync(id, ct).ConfigureAwait(false);
            // Options are fetched by passing a one-element id array to the batch lookup, and each
            // one is soft-deleted with its own call.
            var options = await _options.ListByGroupIdsAsync(new[] { id }, ct).ConfigureAwait(false);
            foreach (var option in options)
            {
                await _options.SoftDeleteAsync(option.Id, ct).ConfigureAwait(false);
            }
            await _groups.SoftDeleteAsync(id, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback still run when the failure was itself
            // caused by ct being cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Seçenek grubu silinemedi: {GroupId}", id);
            return Result.Failure<bool>(Error.Unexpected("Seçenek grubu silinemedi. Lütfen yeniden deneyin."));
        }
    }
}
