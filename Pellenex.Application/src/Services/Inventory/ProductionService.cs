/*
 * Records a production run for a product that has an active recipe, all inside one ReadCommitted
 * unit of work. It validates the input, replays any run already stored under the request id, then
 * resolves the product, its active recipe and lines, and scales ingredient consumption. It costs
 * that consumption from last purchase prices and inserts the run. It then writes negative
 * ingredient movements and one positive output movement through StockDocumentWriter before
 * committing. Every early exit goes through FailAsync or ReplayAsync, so the open transaction is
 * rolled back. A primary-key violation on the run table is treated as a concurrent duplicate
 * submit and answered by re-reading and replaying, while ListAsync reads runs and their movements
 * for a resolved period.
 */
using System.Data;
using System.Data.Common;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>Üretim use-case'i. pos.production.create: reçete bulunur, batch orantılı malzeme tüketimi + bir üretim girdisi, hepsi tek transaction'da.</summary>
/// <remarks>
/// Reçetesi olan ve stok takibi yapılan ("Çeşitli Ürün" değil) bir ürün üretilebilir.
/// Malzeme çıkışları son alış fiyatıyla, üretim girişi bu maliyetlerin toplamının üretilen
/// miktara bölünmesiyle değerlenir.
/// İdempotency: ProductionRun.Id = client'ın request id'si; aynı id + aynı parametreler → sonuç
/// replay'lenir (stok tekrar düşürülmez), aynı id + farklı parametreler → 409 Conflict.
/// </remarks>
public sealed class ProductionService
{
    private readonly IUnitOfWork uow;
    private readonly IRecipeRepository recipes;
    private readonly IProductionRunRepository runs;
    private readonly IPortionCostReportRepository documents;
    private readonly IStockMovementRepository movements;
    private readonly IStockLevelRepository levels;
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ILogger<ProductionService> logger;

    /// <summary>
    /// Shared by both conflict paths: a parameter mismatch in ReplayAsync, and the duplicate-key
    /// path when no run can be read afterwards.
    /// </summary>
    private const string ReplayConflict = "İşlem kimliği farklı bir üretim kaydı için kullanılmış.";

    public ProductionService(
        IUnitOfWork uow,
        IRecipeRepository recipes,
        IProductionRunRepository runs,
        IPortionCostReportRepository documents,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<ProductionService> logger)
    {
        this.uow = uow;
        this.recipes = recipes;
        this.runs = runs;
        this.documents = documents;
        this.movements = movements;
        this.levels = levels;
        this.session = session;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<Result<ProductionRunView>> RecordAsync(ProductionInput input, CancellationToken ct = default)
    {
        // Input validation runs before BeginAsync, so invalid input never opens a transaction and
        // needs no rollback.
        var inputError = StockWasteRules.ValidateProduction(input);

        if (inputError is not null)
        {
            return Result.Failure<ProductionRunView>(inputError);
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // Idempotency ÖNCE: istemci aynı submit'i yeniden yollarsa bugünkü reçete/maliyet
            // hesabına dayanan yeni bir ProductionRun oluşturulmaz - replay önceki run + önceki
            // hareketleri olduğu gibi döndürür.
            var previous = await runs.GetAsync(input.RequestId, ct).ConfigureAwait(false);

            if (previous is not null)
            {
                return await ReplayAsync(previous, input, ct).ConfigureAwait(false);
            }

            // Only non-deleted refs are kept; if more than one matches, SingleOrDefault throws and
            // the generic catch turns it into an unexpected error.
            var productRef = (await recipes.ListProductRefsAsync(new[] { input.ProductId }, ct).ConfigureAwait(false))
                .SingleOrDefault(p => !p.IsDeleted);

            if (productRef is null)
            {
                return await FailAsync(new Error("not_found", "Ürün bulunamadı.", null), ct).ConfigureAwait(false);
            }

            if (!StockPolicy.IsStockTracked(productRef.Id))
            {
                return await FailAsync(Error.Validation("Çeşitli ürün üretilemez."), ct).ConfigureAwait(false);
            }

            // The active-recipe map is keyed by product id; a missing key means the product has no
            // active recipe.
            if (!(await recipes.GetActiveRecipeIdsAsync(new[] { productRef.Id }, ct).ConfigureAwait(false)).TryGetValue(productRef.Id, out var recipeId))
            {
                return await FailAsync(Error.Validation("Ürünün aktif reçetesi yok; üretim kaydedilemez."), ct).ConfigureAwait(false);
            }

            // Single expects exactly one recipe for the id just returned; any other count throws
            // into the generic catch.
            var recipe = (await recipes.ListRecipesByIdsAsync(new[] { recipeId }, ct).ConfigureAwait(false)).Single();
            var lines = await recipes.ListLinesByRecipeIdsAsync(new[] { recipeId }, ct).ConfigureAwait(false);

            // Batches times recipe yield, rounded to 4 places away from zero: 2.5 batches of a
            // yield-3 recipe give 7.5, while 0.00001 batches of a yield-1 recipe round to 0 and
            // are rejected just below.
            var produced = decimal.Round(input.Quantity * recipe.YieldQuantity, 4, MidpointRounding.AwayFromZero);

            if (produced <= 0)
            {
                return await FailAsync(
                    Error.Validation("Üretilen miktar sıfırdan büyük olmalıdır."), ct).ConfigureAwait(false);
            }

            // Consumption is derived from the produced quantity against the recipe yield and its
            // lines; no override is passed as the last argument.
            var computed = RecipeConsumptionCalculator.Compute(produced, recipe.YieldQuantity, lines, null);

            // One lookup covers every consumed product plus the produced one, deduplicated, so
            // names and last purchase prices for both movements and the view come from a single
            // dictionary.
            var consumedRefs = await recipes.ListProductRefsAsync(
                computed.Select(c => c.ProductId).Append(productRef.Id).Distinct().ToList(), ct).ConfigureAwait(false);
            var refs = consumedRefs.ToDictionary(p => p.Id);

            // Lines with zero or negative quantity are dropped, and an ingredient missing from the
            // refs gets a null price rather than failing.
            var plan = computed.Where(c => c.Quantity > 0)
                .Select(c => (ProductId: c.ProductId, Quantity: c.Quantity,
                    LastPurchasePrice: refs.TryGetValue(c.ProductId, out var p) ? p.LastPurchasePrice : null))
                .ToList();

            var (totalCost, costKnown) = StockWasteRules.Cost(plan.Select(p => (p.Quantity, p.LastPurchasePrice)));
            // Unit cost exists only when the whole cost is known: a total of 15 over 7.5 produced
            // gives 2.0000, and otherwise the output movement carries a null cost.
            var unitCost = costKnown ? decimal.Round(totalCost / produced, 4, MidpointRounding.AwayFromZero) : (decimal?)null;
            // The clock value is marked Utc once, so the run and every movement share the same
            // timestamp.
            var now = DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc);

            // The run id is the client's request id, which is what lets a later resubmit find it
            // and lets a concurrent duplicate collide on the primary key.
            var run = new ProductionRun
            {
                Id = input.RequestId,
                BranchId = session.BranchId,
                WarehouseId = session.WarehouseId,
                ProductId = productRef.Id,
                RecipeId = recipeId,
                Quantity = input.Quantity,
                ProducedQuantity = produced,
                TotalCost = totalCost,
                CostKnown = costKnown,
                RecordedBy = session.UserId,
                OccurredAtUtc = now,
                CreatedBy = session.UserId,
                UpdatedBy = session.UserId,
            };

            // The run is written before any movement; a duplicate-key error for the same request
            // id is caught below and answered by replay.
            await runs.InsertAsync(run, ct).ConfigureAwait(false);

            // Sign -1 stores ingredient quantities as negative; every movement references the run
            // id, which is how ListAsync and ReplayAsync find them again.
            var outs = await StockDocumentWriter.WriteAsync(
                plan, StockMovementType.ProductionOut, RefDocumentType.Production, run.Id,
                null, now, -1, session, movements, levels, ct).ConfigureAwait(false);

            // The produced product gets one positive movement valued at the derived unit cost.
            var ins = await StockDocumentWriter.WriteAsync(
                new[] { (ProductId: productRef.Id, Quantity: produced, LastPurchasePrice: unitCost) },
                StockMovementType.ProductionIn, RefDocumentType.Production, run.Id,
                null, now, 1, session, movements, levels, ct).ConfigureAwait(false);

            // Nothing is committed until the run and both movement sets are written; any exception
            // before this point rolls everything back.
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation(
                "{UserId} kullanıcısı {ProductId} ürününden {Quantity} parti ({Produced}) üretim kaydetti.",
                session.UserId, productRef.Id, input.Quantity, produced);

            // The view uses the movements just written; a product missing from the refs shows an
            // empty name.
            var movesView = outs.Concat(ins).Select(m => new StockDocumentMovementView(
                m.ProductId, refs.TryGetValue(m.ProductId, out var r) ? r.Name : string.Empty,
                m.Type.ToString(), m.Quantity, m.UnitCost)).ToList();

            // A fresh record shows the session's display name, whereas a replay passes null for
            // it.
            return Result.Success(ToView(run, productRef.Name, recipe.Version, session.DisplayName, movesView));
        }
        catch (DbException ex) when (ex.SqlState == "23505"
                                     && ex.Message.Contains("production_runs_pkey", StringComparison.Ordinal))
        {
            // Aynı RequestId'li eş zamanlı bir run bizimkinden önce commit etti. Transaction artık
            // kullanılamaz; yeni transaction aç, önceki run'ı oku ve replay ile aynı sonucu dön
            // (stok tekrar düşürülmez).
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // CancellationToken.None is used throughout this recovery, so a cancelled request
            // still ends the failed transaction and reads the stored run.
            await uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);

            var previous = await runs.GetAsync(input.RequestId, CancellationToken.None).ConfigureAwait(false);

            // If no run with this id can be read even in a new transaction, the result is the same
            // conflict as a parameter mismatch.
            if (previous is null)
            {
                return await FailAsync(Error.Conflict(ReplayConflict), CancellationToken.None).ConfigureAwait(false);
            }

            return await ReplayAsync(previous, input, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception detail is only logged; the caller gets a generic retry message.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            logger.LogError(ex, "Üretim kaydedilemedi: {ProductId}", input.ProductId);
            return Result.Failure<ProductionRunView>(Error.Unexpected("Üretim kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    public async Task<Result<IReadOnlyList<ProductionRunView>>> ListAsync(
        DateOnly from, DateOnly to, string timezoneId, CancellationToken ct = default)
    {
        // The local date range and timezone id are turned into a UTC window; a resolution failure
        // returns before any transaction opens.
        var period = PeriodResolver.Resolve(from, to, timezoneId);

        if (period.IsFailure)
        {
            return Result.Failure<IReadOnlyList<ProductionRunView>>(period.Error);
        }

        // RepeatableRead makes the runs and their movements come from one consistent view of the
        // data.
        await uow.BeginAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);

        try
        {
            var rows = await runs.ListAsync(period.Value.StartUtc, period.Value.EndUtc, ct).ConfigureAwait(false);
            // Movements for all runs are fetched in one call and grouped by run id; a run with
            // none gets an empty list because a lookup returns an empty sequence for a missing
            // key.
            var moves = (await documents.ListDocumentMovementsAsync(
                "Production", rows.Select(r => r.Id).ToList(), ct).ConfigureAwait(false)).ToLookup(m => m.RefDocumentId);

            var list = rows.Select(r => new ProductionRunView(
                r.Id, r.ProductId, r.ProductName, r.RecipeId, r.RecipeVersion, r.Quantity, r.ProducedQuantity,
                r.TotalCost, r.CostKnown, UnitCost(r.TotalCost, r.ProducedQuantity, r.CostKnown),
                r.RecordedBy, r.RecordedByName, r.OccurredAtUtc,
                moves[r.Id].Select(m => new StockDocumentMovementView(m.ProductId, m.ProductName, m.Type, m.Quantity, m.UnitCost)).ToList())).ToList();

            return Result.Success<IReadOnlyList<ProductionRunView>>(list);
        }
        finally
        {
            // The method only reads, so the transaction is always rolled back, on success and on
            // error alike.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Aynı RequestId, aynı parametreler → önceki run + hareketleri olduğu gibi döner (stok tekrar
    /// düşürülmez, hesap tekrarlanmaz); farklı parametreler → 409. Okumadan sonra açık transaction
    /// (işlem yapmadığı için) geri alınır.
    /// </summary>
    private async Task<Result<ProductionRunView>> ReplayAsync(ProductionRun previous, ProductionInput input, CancellationToken ct)
    {
        // Only product, batch quantity, branch and warehouse are compared; recipe and cost are
        // not, so a match returns the stored values even if the recipe has changed since.
        if (previous.ProductId != input.ProductId || previous.Quantity != input.Quantity
            || previous.BranchId != session.BranchId || previous.WarehouseId != session.WarehouseId)
        {
            return await FailAsync(Error.Conflict(ReplayConflict), ct).ConfigureAwait(false);
        }

        var refs = await recipes.ListProductRefsAsync(new[] { previous.ProductId }, ct).ConfigureAwait(false);
        // A missing product gives an empty name and a missing recipe gives a null version, instead
        // of failing the replay.
        var name = refs.FirstOrDefault()?.Name ?? string.Empty;

        var recs = await recipes.ListRecipesByIdsAsync(new[] { previous.RecipeId }, ct).ConfigureAwait(false);
        var version = recs.FirstOrDefault()?.Version;

        var moves = await documents.ListDocumentMovementsAsync(
            "Production", new[] { previous.Id }, ct).ConfigureAwait(false);

        // The reads are done, so the transaction is ended here, before the view is built.
        await uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Success(ToView(previous, name, version, null,
            moves.Select(m => new StockDocumentMovementView(m.ProductId, m.ProductName, m.Type, m.Quantity, m.UnitCost)).ToList()));
    }

    private static ProductionRunView ToView(ProductionRun r, string productName, int? version, string? recordedByName, IReadOnlyList<StockDocumentMovementView> moves)
        => new(r.Id, r.ProductId, productName, r.RecipeId, version, r.Quantity, r.ProducedQuantity,
            r.TotalCost, r.CostKnown, UnitCost(r.TotalCost, r.ProducedQuantity, r.CostKnown),
            r.RecordedBy, recordedByName, r.OccurredAtUtc, moves);

    /// <summary>
    /// The produced &gt; 0 guard keeps a stored zero quantity from dividing by zero; the rounding
    /// matches RecordAsync, so a replay shows the same unit cost.
    /// </summary>
    private static decimal? UnitCost(decimal total, decimal produced, bool known)
        => known && produced > 0 ? decimal.Round(total / produced, 4, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Every failure after BeginAsync comes through here, so the transaction is rolled back before
    /// the error returns.
    /// </summary>
    private async Task<Result<ProductionRunView>> FailAsync(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<ProductionRunView>(error);
    }
}

/// <summary>
/// Stok belgelerinin ortak yazma çekirdeği: verilen (ürün, miktar, maliyet) satırları için
/// StockMovement + etkilenen ürünlerin StockLevel yeniden hesabı.
/// </summary>
internal static class StockDocumentWriter
{
    public static async Task<List<StockMovement>> WriteAsync(
        IEnumerable<(Guid ProductId, decimal Quantity, decimal? LastPurchasePrice)> plan,
        StockMovementType type, RefDocumentType refType, Guid refId, string? note,
        DateTime now, decimal sign, IPosSession session,
        IStockMovementRepository movements, IStockLevelRepository levels, CancellationToken ct)
    {
        var written = new List<StockMovement>();

        foreach (var (productId, qty, cost) in plan)
        {
            // Non-positive quantities are skipped, so callers can pass unfiltered lines.
            if (qty <= 0)
            {
                continue;
            }

            // The sign turns the positive plan quantity into an outgoing or incoming movement, and
            // a currency is set only when a cost is present.
            var movement = new StockMovement
            {
                Id = Guid.NewGuid(),
                BranchId = session.BranchId,
                ProductId = productId,
                WarehouseId = session.WarehouseId,
                Type = type,
                Quantity = sign * qty,
                UnitCost = cost,
                Currency = cost is null ? null : "TRY",
                RefDocumentType = refType,
                RefDocumentId = refId,
                Note = note,
                OccurredAtUtc = now,
                CreatedBy = session.UserId,
                UpdatedBy = session.UserId,
            };

            await movements.InsertAsync(movement, ct).ConfigureAwait(false);
            written.Add(movement);
        }

        // Levels are recomputed after all inserts, once per distinct product, in ascending id
        // order, so every call touches level rows in the same sequence.
        foreach (var productId in written.Select(m => m.ProductId).Distinct().OrderBy(id => id))
        {
            await levels.RecomputeAsync(session.BranchId, productId, session.WarehouseId, ct).ConfigureAwait(false);
        }

        return written;
    }
}
