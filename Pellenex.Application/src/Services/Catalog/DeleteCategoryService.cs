/*
 * Soft-deletes a category inside a ReadCommitted unit-of-work transaction. It refuses when the
 * category is missing or still has active products. Each exit ends the transaction: both refusals
 * roll back before returning a failure result, and success commits. Any exception is logged,
 * rolled back and returned as a generic unexpected error rather than rethrown.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Kategori soft-delete. Aktif ürünü olan kategori silinmez — önce
/// ürünler taşınmalı veya kapatılmalı.
/// </summary>
public sealed class DeleteCategoryService
{
    private readonly IUnitOfWork _uow;
    private readonly ICategoryRepository _categories;
    private readonly ILogger<DeleteCategoryService> _logger;

    public DeleteCategoryService(IUnitOfWork uow, ICategoryRepository categories, ILogger<DeleteCategoryService> logger)
    {
        _uow = uow;
        _categories = categories;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        // The lookup, the product count and the delete all run inside this one transaction, so the
        // delete and the commit either apply together or not at all.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var category = await _categories.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (category is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Kategori"));
            }

            // Aktif ürünü olan kategori silinmez — önce taşıma gerekli.
            var productCount = await _categories.CountActiveProductsByCategoryAsync(id, ct).ConfigureAwait(false);
            // Only a count of zero reaches the delete; otherwise the count is written into the
            // validation message, so the caller sees how many products are blocking it.
            if (productCount > 0)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation($"{productCount} ürün bu kategoride, önce taşıyın veya silin"));
            }

            await _categories.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // Logged only after CommitAsync returns, so a failed commit falls into the catch and
            // is never reported as a deletion.
            _logger.LogInformation("Kategori silindi (soft): {Name} ({Id})", category.Name, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kategori silinirken hata: {Id}", id);
            // CancellationToken.None lets the rollback still run when the failure came from ct
            // being cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
