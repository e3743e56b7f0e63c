using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن دفتر مصرف ردیف فروش.
/// </summary>
public interface ISaleItemConsumptionRepository
{
    /// <summary>
    /// There is no update method; consumption rows are only inserted.
    /// </summary>
    Task InsertAsync(SaleItemConsumption consumption, CancellationToken ct = default);

    /// <summary>
    /// Batch read over many sale item ids in one call.
    /// </summary>
    Task<IReadOnlyList<SaleItemConsumption>> ListBySaleItemIdsAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default);

    /// <summary>
    /// ردیف‌های دفتر مصرفِ ردیف‌های فروش داده‌شده را برای به‌روزرسانی قفل می‌کند.
    /// </summary>
    Task LockLedgerAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default);

    /// <summary>ردیف‌های فروش یک فروش برای محاسبهٔ مصرف</summary>
    Task<IReadOnlyList<SaleConsumptionItemRow>> ListSaleItemsAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>
    /// Returns entry rows for a whole sale rather than for given sale items.
    /// </summary>
    Task<IReadOnlyList<SaleConsumptionEntryRow>> ListEntriesBySaleAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>مغایرت‌های شمار رویدادهای مصرف در بازه</summary>
    Task<IReadOnlyList<ConsumptionEventMismatchRow>> ListEventCountMismatchesAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);

    /// <summary>ردیف‌های بازه که دستورپخت ندارند</summary>
    Task<IReadOnlyList<MissingRecipeRow>> ListMissingRecipesAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);

    /// <summary>مواد اولیهٔ مصرف‌شده در بازه که بهایشان نامعلوم است.</summary>
    Task<IReadOnlyList<UnknownCostIngredientRow>> ListUnknownCostIngredientsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);

    /// <summary>شمار مصرف‌های برگشتی در بازه</summary>
    Task<int> CountReversedAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);

    /// <summary>مغایرت‌های موجودی نگه‌داشته در کش</summary>
    Task<IReadOnlyList<StockCacheDifferenceRow>> ListStockCacheDifferencesAsync(CancellationToken ct = default);
}
