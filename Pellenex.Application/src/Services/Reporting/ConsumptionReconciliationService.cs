/*
 * Builds a read-only reconciliation report on the sale-item consumption ledger for one reporting
 * period. ExecuteAsync opens a repeatable-read unit of work and resolves the requested dates, time
 * zone and optional cash session to a UTC window. It then runs five repository queries in a fixed
 * order and packs their results into a ConsumptionReconciliationView. The transaction is always
 * rolled back in the finally block, so nothing is committed.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// ReversedEntryCount is carried for display only, because IsClean checks just the four lists and
/// ignores it.
/// </summary>
public sealed record ConsumptionReconciliationView(
    DateTime FromUtc,
    DateTime ToUtc,
    IReadOnlyList<ConsumptionEventMismatchRow> EventCountMismatches,
    IReadOnlyList<MissingRecipeRow> MissingRecipes,
    IReadOnlyList<UnknownCostIngredientRow> UnknownCostIngredients,
    IReadOnlyList<StockCacheDifferenceRow> StockCacheDifferences,
    int ReversedEntryCount)
{
    /// <summary>Dört listenin hiçbirinde bulgu yoksa true.</summary>
    public bool IsClean =>
        EventCountMismatches.Count == 0 &&
        MissingRecipes.Count == 0 &&
        UnknownCostIngredients.Count == 0 &&
        StockCacheDifferences.Count == 0;
}

/// <summary>
/// Stok-hareketi tüketim defterinin (<see cref="ISaleItemConsumptionRepository"/>) mutabakatı:
/// <list type="bullet">
///   <item>EVENT-SAYISI mismatch = eksik COGS KAYDI → yanlış maliyet.</item>
///   <item>TARİF YOK = REÇETESİZ satırın sıfır COGS'i → maliyet düşük/sıfır.</item>
///   <item>MALİYETSİZ MALZEME = maliyeti bilinmeyen malzeme.</item>
///   <item>STOK-ÖNBELLEĞİ FARKI = stok önbelleği ile defter arasındaki fark.</item>
/// </list>
/// Hepsi SALT-OKUNUR raporlama; işlem sonunda geri alınır.
/// </summary>
public sealed class ConsumptionReconciliationService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleItemConsumptionRepository _consumptions;
    private readonly ReportPeriodResolver _periods;

    public ConsumptionReconciliationService(
        IUnitOfWork uow,
        ISaleItemConsumptionRepository consumptions,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _consumptions = consumptions;
        // When no resolver is injected, the shared default instance is used, so callers may omit
        // this argument.
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<ConsumptionReconciliationView>> ExecuteAsync(
        DateOnly from,
        DateOnly to,
        string timezoneId,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        // RepeatableRead keeps rows already read from changing under the later queries within this
        // transaction, so the four windowed queries work on a consistent view.
        await _uow.BeginAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            // A failed period resolution returns before any repository query runs; the finally
            // block still rolls back the transaction that was opened above.
            var window = await _periods.ResolveAsync(from, to, timezoneId, null, cashSessionId, null, ct).ConfigureAwait(false);
            if (window.IsFailure)
                return Result.Failure<ConsumptionReconciliationView>(window.Error);

            var (fromUtc, toUtc) = (window.Value.StartUtc, window.Value.EndUtc);

            var mismatches = await _consumptions.ListEventCountMismatchesAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            var missing = await _consumptions.ListMissingRecipesAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            var unknown = await _consumptions.ListUnknownCostIngredientsAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            var reversed = await _consumptions.CountReversedAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            // Unlike the other queries, this one takes no window, so stock-cache differences
            // reflect the current state rather than the requested period.
            var stockDiffs = await _consumptions.ListStockCacheDifferencesAsync(ct).ConfigureAwait(false);

            return Result.Success(new ConsumptionReconciliationView(
                fromUtc, toUtc, mismatches, missing, unknown, stockDiffs, reversed));
        }
        finally
        {
            // This runs on success, on an early failure return and on exceptions, so the service
            // never commits.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
