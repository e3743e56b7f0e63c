/*
 * Renames and re-sorts a category inside a ReadCommitted unit of work. A blank name fails before
 * any transaction starts. A missing category, or another category whose name matches ignoring case
 * under Turkish rules, rolls back and returns a failure. Otherwise the change is saved, committed
 * and logged. Any exception is logged, rolled back and returned as a generic error.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Kategori adını/sırasını değiştirir. Aynı isimde başka kategori varsa reddeder.
/// </summary>
public sealed class UpdateCategoryService
{
    private static readonly CultureInfo _tr = new("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly ICategoryRepository _categories;
    private readonly ILogger<UpdateCategoryService> _logger;

    public UpdateCategoryService(IUnitOfWork uow, ICategoryRepository categories, ILogger<UpdateCategoryService> logger)
    {
        _uow = uow;
        _categories = categories;
        _logger = logger;
    }

    public async Task<Result<Category>> ExecuteAsync(Guid id, string name, int sortOrder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<Category>(Error.Validation("Kategori adı zorunlu"));

        // The trimmed name is used both for the uniqueness check and as the stored value.
        var trimmed = name.Trim();
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var category = await _categories.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (category is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Category>(Error.NotFound("Kategori"));
            }
            var existingNames = (await _categories.ListAsync(ct).ConfigureAwait(false));
            // Excluding the category's own Id lets it keep its name or change only its casing.
            if (existingNames.Any(c => c.Id != id && string.Compare(c.Name, trimmed, _tr, CompareOptions.IgnoreCase) == 0))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Category>(Error.Validation("Bu isimde kategori zaten var"));
            }

            category.Name = trimmed;
            category.SortOrder = sortOrder;
            await _categories.UpdateAsync(category, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Kategori güncellendi: {Name} ({Id})", category.Name, category.Id);
            return Result.Success(category);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kategori güncellenirken hata: {Id}", id);
            // CancellationToken.None lets the rollback still run when ct is already cancelled.
            // Cancellation also ends up here and is returned as a generic failure rather than
            // rethrown.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Category>(Error.UnexpectedGeneric());
        }
    }
}
