/*
 * Adds a sales panel with a name and sort order. Blank names are rejected first. Then, in a
 * read-committed unit of work, it loads every panel and refuses a name already in use under
 * Turkish case-insensitive comparison, rolling back before it returns. Otherwise it inserts the
 * panel, commits, logs it and returns it. Any exception is logged, rolled back with
 * CancellationToken.None and reported as a generic unexpected error.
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

public sealed class CreateProductPanelService
{
    /// <summary>
    /// tr-TR comparison treats dotted and dotless i as different letters: "Vitrin" matches "VİTRİN"
    /// but not "VITRIN".
    /// </summary>
    private static readonly CultureInfo TrCulture = new("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly IProductPanelRepository _panels;
    private readonly ILogger<CreateProductPanelService> _logger;

    public CreateProductPanelService(IUnitOfWork uow, IProductPanelRepository panels, ILogger<CreateProductPanelService> logger)
    {
        _uow = uow;
        _panels = panels;
        _logger = logger;
    }

    public async Task<Result<ProductPanel>> ExecuteAsync(string name, int sortOrder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<ProductPanel>(Error.Validation("Panel adı zorunlu"));

        // The trimmed name is both compared and stored, so "  Ana  " counts as a duplicate of an
        // existing "Ana".
        string trimmed = name.Trim();
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var existing = await _panels.ListAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            if (existing.Any((ProductPanel p) => string.Compare(p.Name, trimmed, TrCulture, CompareOptions.IgnoreCase) == 0))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                return Result.Failure<ProductPanel>(Error.Validation("Bu isimde panel zaten var"));
            }
            // Only Name and SortOrder are set; sortOrder is stored as given, with no range or
            // uniqueness check.
            ProductPanel panel = new ProductPanel
            {
                Name = trimmed,
                SortOrder = sortOrder
            };
            await _panels.InsertAsync(panel, ct).ConfigureAwait(continueOnCapturedContext: false);
            await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogInformation(_logger, "Yeni satış paneli eklendi: {Name} ({Id})", new object[2]
            {
                panel.Name,
                panel.Id
            });
            return Result.Success(panel);
        }
        catch (Exception ex)
        {
            // Logs the name as it was passed in, before trimming.
            LoggerExtensions.LogError(_logger, ex, "Satış paneli eklenirken hata: {Name}", new object[1] { name });
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            return Result.Failure<ProductPanel>(Error.UnexpectedGeneric());
        }
    }
}
