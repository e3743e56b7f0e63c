/*
 * Creates a root catalog category with a trimmed, unique name inside a read-committed unit of
 * work. To check the name, it loads every category and compares names case-insensitively under
 * Turkish culture. On a match it rolls back the transaction and returns a validation failure.
 * Otherwise it inserts and commits the category. Any exception is logged, rolled back and returned
 * as a generic unexpected error rather than thrown.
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

public sealed class CreateCategoryService
{
    private static readonly CultureInfo _tr = new("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly ICategoryRepository _categories;
    private readonly ILogger<CreateCategoryService> _logger;

    public CreateCategoryService(IUnitOfWork uow, ICategoryRepository categories, ILogger<CreateCategoryService> logger)
    {
        _uow = uow;
        _categories = categories;
        _logger = logger;
    }

    public async Task<Result<Category>> ExecuteAsync(string name, int sortOrder, CancellationToken ct = default)
    {
        // A null, empty or whitespace-only name fails before BeginAsync, so there is no
        // transaction to roll back.
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<Category>(Error.Validation("Kategori adı zorunlu"));

        string trimmed = name.Trim();
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var all = await _categories.ListAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            if (all.Any((Category c) => string.Compare(c.Name, trimmed, _tr, CompareOptions.IgnoreCase) == 0))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                return Result.Failure<Category>(Error.Validation("Bu isimde kategori zaten var"));
            }
            // ParentId is fixed to null, so this service never creates subcategories; sortOrder is
            // stored with no range or uniqueness check.
            Category category = new Category
            {
                Name = trimmed,
                ParentId = null,
                SortOrder = sortOrder
            };
            await _categories.InsertAsync(category, ct).ConfigureAwait(continueOnCapturedContext: false);
            await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogInformation(_logger, "Yeni kategori eklendi: {Name} ({Id})", new object[2]
            {
                category.Name,
                category.Id
            });
            return Result.Success(category);
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogError(_logger, ex, "Kategori eklenirken hata: {Name}", new object[1] { name });
            // CancellationToken.None lets the rollback run even when the exception came from
            // cancelling ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            return Result.Failure<Category>(Error.UnexpectedGeneric());
        }
    }
}
