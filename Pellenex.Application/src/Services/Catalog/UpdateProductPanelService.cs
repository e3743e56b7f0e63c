/*
 * Renames and reorders one sales panel inside a ReadCommitted unit of work and returns the updated
 * entity. The name is trimmed before both the duplicate check and storage. Duplicates are found by
 * loading every panel and comparing names without regard to case. Not-found and duplicate results
 * roll back before returning, and exceptions are logged, rolled back and returned as a generic
 * failure.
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
/// Satış panelini (ad + sıra) günceller. Ad değişmediyse kendisiyle karşılaştırılmaz;
/// aksi halde aynı isim başka bir panelde varsa reddedilir.
/// </summary>
public sealed class UpdateProductPanelService
{
    /// <summary>
    /// Culture-specific comparison makes case-insensitive matching follow Turkish casing rules for
    /// dotted and dotless i.
    /// </summary>
    private static readonly CultureInfo TrCulture = new("tr-TR");

    private readonly IUnitOfWork _uow;
    private readonly IProductPanelRepository _panels;
    private readonly ILogger<UpdateProductPanelService> _logger;

    public UpdateProductPanelService(IUnitOfWork uow, IProductPanelRepository panels, ILogger<UpdateProductPanelService> logger)
    {
        _uow = uow;
        _panels = panels;
        _logger = logger;
    }

    public async Task<Result<ProductPanel>> ExecuteAsync(Guid id, string name, int sortOrder, CancellationToken ct = default)
    {
        // Empty or whitespace-only names fail before a transaction is opened; sortOrder is not
        // checked, so any int is stored.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<ProductPanel>(Error.Validation("Panel adı zorunlu"));
        }

        var trimmed = name.Trim();
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var panel = await _panels.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (panel is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ProductPanel>(Error.NotFound("Panel"));
            }

            var all = await _panels.ListAsync(ct).ConfigureAwait(false);
            // Because the panel's own id is excluded, a case-only rename such as "Kasa" to "KASA"
            // passes. Other panels' stored names are compared as they are, untrimmed.
            if (all.Any(p => p.Id != id && string.Compare(p.Name, trimmed, TrCulture, CompareOptions.IgnoreCase) == 0))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ProductPanel>(Error.Validation("Bu isimde panel zaten var"));
            }

            panel.Name = trimmed;
            panel.SortOrder = sortOrder;
            await _panels.UpdateAsync(panel, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Satış paneli güncellendi: {Name} ({Id})", panel.Name, panel.Id);
            return Result.Success(panel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Satış paneli güncellenirken hata: {Id}", id);
            // CancellationToken.None lets the rollback run even when ct has already been
            // cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ProductPanel>(Error.UnexpectedGeneric());
        }
    }
}
