/*
 * Replaces the set of products assigned to one panel with exactly the given ids, inside a
 * Serializable transaction. It loads the panel and all products. It rejects the whole call if the
 * selection contains the misc product or any id not found among the listed products. For each
 * listed product it then computes a target panel: selected products move to this panel, unselected
 * products currently on this panel are detached, and all others keep their panel. Only products
 * whose panel actually changes are written.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

public sealed class SetProductPanelProductsService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductPanelRepository _panels;
    private readonly IProductRepository _products;
    private readonly ILogger<SetProductPanelProductsService> _logger;

    public SetProductPanelProductsService(
        IUnitOfWork uow,
        IProductPanelRepository panels,
        IProductRepository products,
        ILogger<SetProductPanelProductsService> logger)
    {
        _uow = uow;
        _panels = panels;
        _products = products;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid panelId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // Only null is rejected; an empty list is allowed and detaches every product from the
        // panel.
        if (productIds is null)
            return Result.Failure<bool>(Error.Validation("Ürün seçimi zorunlu"));

        await _uow.BeginAsync(IsolationLevel.Serializable, ct).ConfigureAwait(false);
        try
        {
            var panel = await _panels.GetByIdAsync(panelId, ct).ConfigureAwait(false);
            if (panel is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Panel"));
            }

            // Duplicate ids collapse in the set, and the membership checks below are
            // constant-time.
            var selected = productIds.ToHashSet();
            var products = await _products.ListAsync(ct).ConfigureAwait(false);
            // `Except` yields selected ids absent from the product list. For example, selecting
            // {A, X} where X is not listed fails the call with nothing changed.
            if (selected.Contains(WellKnownIds.MiscProduct)
                || selected.Except(products.Select(static p => p.Id)).Any())
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Seçilen ürünlerden biri bulunamadı veya panele atanamaz"));
            }

            foreach (var product in products)
            {
                // Trace: a product on panel P2 that is selected moves here; a product on P2 that
                // is not selected stays on P2; a product on this panel that is not selected gets
                // null.
                var targetPanelId = selected.Contains(product.Id)
                    ? (Guid?)panelId
                    : product.PanelId == panelId ? null : product.PanelId;
                // Unchanged products are skipped, so no update is issued for them.
                if (product.PanelId == targetPanelId) continue;
                product.PanelId = targetPanelId;
                await _products.UpdateAsync(product, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            // Rollback ignores `ct` so it still runs if the failure came from cancellation.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Panel ürünleri kaydedilemedi: {PanelId}", panelId);
            return Result.Failure<bool>(Error.Unexpected("Panel ürünleri kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }
}
