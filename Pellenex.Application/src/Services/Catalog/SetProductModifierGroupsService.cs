/*
 * Replaces the whole set of modifier groups attached to a product with the given list of group
 * ids. The input's shape is checked first, without touching the database. Then, in one
 * ReadCommitted transaction, it confirms the product exists and that every id resolves to a group,
 * hands the list to ReplaceForProductAsync and commits. A missing product or group rolls back and
 * returns NotFound or Validation. An exception rolls back, is logged with the product id, and
 * returns Unexpected.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Microsoft.Extensions.Logging;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Bir ürünün hangi seçenek gruplarını kullandığını mutlak liste replace eder: ürünün bağlı
/// grupları liste ne ise o olur, liste boş → bağlar silinir. Tüm grup id'leri var olmalı; aynı
/// grup iki kez gelemez.
/// </summary>
public sealed class SetProductModifierGroupsService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IModifierGroupRepository _groups;
    private readonly IProductModifierGroupRepository _links;
    private readonly ILogger<SetProductModifierGroupsService> _logger;

    public SetProductModifierGroupsService(
        IUnitOfWork uow,
        IProductRepository products,
        IModifierGroupRepository groups,
        IProductModifierGroupRepository links,
        ILogger<SetProductModifierGroupsService> logger)
    {
        _uow = uow;
        _products = products;
        _groups = groups;
        _links = links;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<Guid>>> ExecuteAsync(Guid productId, IReadOnlyList<Guid> groupIds, CancellationToken ct = default)
    {
        if (groupIds is null)
        {
            return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("Grup listesi zorunlu."));
        }
        // Duplicates are rejected up front so that the count comparison after the lookup measures
        // only missing groups. For [A, A], a lookup returning one row would otherwise be reported
        // as a missing group.
        if (groupIds.Distinct().Count() != groupIds.Count)
        {
            return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("Aynı grup iki kez seçilemez."));
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);
            if (product is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IReadOnlyList<Guid>>(Error.NotFound("Ürün"));
            }

            var existing = await _groups.ListByIdsAsync(groupIds, ct).ConfigureAwait(false);
            // Example: for [A, B] where B does not exist, the lookup returns one group and 1 != 2,
            // so the call fails and no links change. An empty list gives zero on both sides when
            // the lookup returns nothing, and reaches the replace with no ids.
            if (existing.Count != groupIds.Count)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("Seçilen gruplardan biri bulunamadı."));
            }

            await _links.ReplaceForProductAsync(productId, groupIds, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The caller's own list is returned, in the order it was given.
            return Result.Success(groupIds);
        }
        catch (Exception ex)
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Ürün seçenek grupları kaydedilemedi: {ProductId}", productId);
            return Result.Failure<IReadOnlyList<Guid>>(Error.Unexpected("Ürün seçenek grupları kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }
}
