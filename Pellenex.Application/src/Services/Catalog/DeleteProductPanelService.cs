/*
 * Soft-deletes a sales panel inside a ReadCommitted transaction, refusing when the panel is
 * missing or still has products assigned. On success it soft-deletes the panel, clears its
 * assignments and commits. Refusals roll back and return a failure result. Any exception is
 * logged, rolled back and reported as a generic unexpected error.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

public sealed class DeleteProductPanelService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductPanelRepository _panels;
    private readonly ILogger<DeleteProductPanelService> _logger;

    public DeleteProductPanelService(IUnitOfWork uow, IProductPanelRepository panels, ILogger<DeleteProductPanelService> logger)
    {
        _uow = uow;
        _panels = panels;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var panel = await _panels.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (panel is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Panel"));
            }

            // Panele atanmış ürünler varsa önce taşınmalı.
            var productCount = await _panels.CountProductsByPanelAsync(id, ct).ConfigureAwait(false);
            // Only a count of zero continues to the delete; any other count returns a validation
            // failure without the number.
            if (productCount > 0)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Panele atanmış ürünler var"));
            }

            await _panels.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            // Runs after the soft delete and before the commit, so clearing the assignments and
            // marking the panel deleted are committed or rolled back together.
            await _panels.ClearPanelAssignmentsAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Satış paneli silindi: {Name} ({Id})", panel.Name, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Satış paneli silinirken hata: {Id}", id);
            // CancellationToken.None keeps the rollback from being skipped when ct is what
            // cancelled the work.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
