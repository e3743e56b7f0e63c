/*
 * Records waste (spoilage) entries and reduces stock for them, and lists past entries with their
 * stock movements. RecordAsync runs in one transaction. It validates the input, then checks for an
 * earlier entry with the same RequestId and replays it if found. Otherwise it resolves the
 * product, builds a movement plan (the product itself or its active recipe's ingredients), inserts
 * the entry, and writes movements through StockDocumentWriter. Every exit either commits or rolls
 * back the transaction, through FailAsync, ReplayAsync or the catch blocks. ListAsync reads
 * entries and their movements in one RepeatableRead transaction that is always rolled back.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>
/// Fire defteri: bozulan / son kullanma tarihi geçen / iade edilmeyen ürün için fire kaydı
/// (<see cref="StockWasteEntry"/>) açar ve stoktan düşer.
/// <para>İki yol (<c>AsRecipe</c>): sade (ürünün kendi hareketi) veya REÇETEDEN: hedef porsiyon
/// reçetenin girdilerine açılır ve her girdi için ayrı hareket yazılır.</para>
/// <para>Maliyet girişte son alış birim maliyetiyle kilitlenir; reçeteden düşülen firede girdilerin
/// toplam maliyeti miktara bölünür. Herhangi bir girdinin maliyeti bilinmiyorsa birim maliyet boş kalır.
/// Hareketler negatif miktarla yazılır.</para>
/// <para><see cref="ListAsync"/> dönemdeki fire kayıtlarını hareketleriyle birlikte salt okuma olarak listeler.</para>
/// </summary>
public sealed class StockWasteService
{
    /// <summary>
    /// Shared by two cases: a resend whose fields differ from the stored entry, and a primary-key
    /// clash where the clashing row still cannot be read back.
    /// </summary>
    private const string ReplayConflict = "İşlem kimliği farklı bir fire kaydı için kullanılmış.";

    private readonly IUnitOfWork uow;
    private readonly IRecipeRepository recipes;
    private readonly IStockWasteRepository waste;
    /// <summary>
    /// Used only to read movements back by reference document, for replays and listings.
    /// </summary>
    private readonly IPortionCostReportRepository documents;
    private readonly IStockMovementRepository movements;
    private readonly IStockLevelRepository levels;
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ILogger<StockWasteService> logger;

    public StockWasteService(
        IUnitOfWork uow,
        IRecipeRepository recipes,
        IStockWasteRepository waste,
        IPortionCostReportRepository documents,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<StockWasteService> logger)
    {
        this.uow = uow;
        this.recipes = recipes;
        this.waste = waste;
        this.documents = documents;
        this.movements = movements;
        this.levels = levels;
        this.session = session;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>Fire kaydet: tekrar gönderimde AYNI kimlikli kayıt döner — yeniden başka kayıt/hareket YOK.
    /// Fiyat kilidi burada alınır (sonradan değişmez).</summary>
    public async Task<Result<StockWasteView>> RecordAsync(StockWasteInput input, CancellationToken ct = default)
    {
        var validation = StockWasteRules.ValidateWaste(input);
        if (validation is not null)
        {
            return Result.Failure<StockWasteView>(validation);
        }

        var reason = input.ReasonCode.Trim();
        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();

        // This transaction stays open until a commit, a FailAsync or ReplayAsync rollback, or a
        // rollback in one of the catch blocks.
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The entry's Id is the caller's RequestId, so this lookup is what makes a resend
            // return the stored entry instead of writing a second one.
            var previous = await waste.GetAsync(input.RequestId, ct).ConfigureAwait(false);
            if (previous is not null)
            {
                return await ReplayAsync(previous, input, reason, note, ct).ConfigureAwait(false);
            }

            var products = await recipes.ListProductRefsAsync(new[] { input.ProductId }, ct).ConfigureAwait(false);
            // A deleted product is treated the same as a missing one.
            var product = products.SingleOrDefault(p => !p.IsDeleted);
            if (product is null)
            {
                return await FailAsync(new Error("not_found", "Ürün bulunamadı."), ct).ConfigureAwait(false);
            }

            if (!StockPolicy.IsStockTracked(product.Id))
            {
                return await FailAsync(Error.Validation("Çeşitli ürün için fire girilemez."), ct).ConfigureAwait(false);
            }

            // SpecifyKind only tags the clock value as UTC; it does not convert it.
            var now = DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc);
            var entry = new StockWasteEntry
            {
                Id = input.RequestId,
                BranchId = session.BranchId,
                WarehouseId = session.WarehouseId,
                ProductId = product.Id,
                Quantity = input.Quantity,
                ReasonCode = reason,
                Note = note,
                AsRecipe = input.AsRecipe,
                RecordedBy = session.UserId,
                OccurredAtUtc = now,
                CreatedBy = session.UserId,
                UpdatedBy = session.UserId,
            };

            List<(Guid ProductId, decimal Quantity, decimal? Cost)> plan;
            if (input.AsRecipe)
            {
                var recipeIds = await recipes.GetActiveRecipeIdsAsync(new[] { product.Id }, ct).ConfigureAwait(false);
                if (!recipeIds.TryGetValue(product.Id, out var recipeId))
                {
                    return await FailAsync(
                        Error.Validation("Ürünün aktif reçetesi yok; 'Reçeteden düş' seçilemez."), ct).ConfigureAwait(false);
                }

                var headers = await recipes.ListRecipesByIdsAsync(new[] { recipeId }, ct).ConfigureAwait(false);
                // Single throws unless exactly one header comes back, which ends in the general
                // catch with a rollback and an Unexpected error.
                var recipe = headers.Single();
                var lines = await recipes.ListLinesByRecipeIdsAsync(new[] { recipeId }, ct).ConfigureAwait(false);
                var computed = RecipeConsumptionCalculator.Compute(
                    input.Quantity, recipe.YieldQuantity, lines, null);
                var costs = await CostsAsync(computed.Select(c => c.ProductId).ToList(), ct).ConfigureAwait(false);
                // Ingredients that work out to zero or less are dropped, so they get no movement
                // and do not count toward cost. An ingredient missing from costs gets a null cost
                // through GetValueOrDefault.
                plan = computed
                    .Where(c => c.Quantity > 0)
                    .Select(c => (c.ProductId, c.Quantity, costs.GetValueOrDefault(c.ProductId)))
                    .ToList();
                entry.RecipeId = recipeId;
                // The unit cost is the plan's total cost per wasted portion. For example, a total
                // of 10 for a Quantity of 3 gives 3.3333 after rounding to 4 places. If complete
                // is false, UnitCost stays null and CostSource becomes "Unknown".
                var (total, complete) = StockWasteRules.Cost(plan.Select(p => (p.Quantity, p.Cost)));
                entry.UnitCost = complete
                    ? decimal.Round(total / input.Quantity, 4, MidpointRounding.AwayFromZero)
                    : null;
            }
            else
            {
                if (product.ConsumptionPolicy == "None")
                {
                    return await FailAsync(
                        Error.Validation("Stok dışı (None politikalı) ürün için fire girilemez."), ct).ConfigureAwait(false);
                }

                // The simple path writes one movement for the product itself, at its last purchase
                // price, which may be null.
                plan = [(product.Id, input.Quantity, product.LastPurchasePrice)];
                entry.UnitCost = product.LastPurchasePrice;
            }

            entry.CostSource = entry.UnitCost is null ? "Unknown" : "LastPurchase";
            // The entry row is inserted before its movements are written, and both happen in the
            // same transaction.
            await waste.InsertAsync(entry, ct).ConfigureAwait(false);

            // On the simple path this list holds product.Id twice; NamesAsync removes the
            // duplicate before querying.
            var names = await NamesAsync(plan.Select(p => p.ProductId).Append(product.Id).ToList(), ct).ConfigureAwait(false);
            // sign -1 makes every written movement quantity negative, so stock goes down.
            var written = await WriteMovementsAsync(
                plan, StockMovementType.Waste, RefDocumentType.Waste, entry.Id, note, now, sign: -1, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            logger.LogInformation(
                "{UserId} kullanıcısı {ProductId} ürünü için {Quantity} fire kaydetti ({Reason}, reçeteden: {AsRecipe}).",
                session.UserId, product.Id, input.Quantity, reason, input.AsRecipe);
            // A fresh record carries the session's display name as the recorder name; a replayed
            // one carries null.
            return Result.Success(ToView(entry, product.Name, session.DisplayName,
                written.Select(m => new StockDocumentMovementView(
                    m.ProductId, names.GetValueOrDefault(m.ProductId, string.Empty), m.Type.ToString(), m.Quantity, m.UnitCost)).ToList()));
        }
        catch (DbException ex) when (ex.SqlState == "23505"
                                     && ex.Message.Contains("stock_waste_entries_pkey", StringComparison.Ordinal))
        {
            await uow.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, System.Threading.CancellationToken.None).ConfigureAwait(false);
            var previous = await waste.GetAsync(input.RequestId, System.Threading.CancellationToken.None).ConfigureAwait(false);
            if (previous is null)
            {
                // The key clashed but no row is visible, so it is reported as a conflict instead
                // of being retried.
                return await FailAsync(Error.Conflict(ReplayConflict), System.Threading.CancellationToken.None).ConfigureAwait(false);
            }

            return await ReplayAsync(previous, input, reason, note, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure, including the Single and SingleOrDefault exceptions, ends the
            // transaction here and is logged.
            await uow.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            logger.LogError(ex, "Fire kaydedilemedi: {ProductId}", input.ProductId);
            return Result.Failure<StockWasteView>(Error.Unexpected("Fire kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>Aynı kimlikle tekrar gönderim: girdi önceki kayıtla eşleşirse önceki kayıt döner,
    /// eşleşmezse çakışma hatası verilir.</summary>
    private async Task<Result<StockWasteView>> ReplayAsync(
        StockWasteEntry previous, StockWasteInput input, string reason, string? note, CancellationToken ct)
    {
        // The stored reason and note are compared with the trimmed, normalized values, so a resend
        // that differs only in surrounding whitespace still matches. Branch and warehouse come
        // from the current session. The stored unit cost is not compared, so the price locked at
        // the first write is what the caller gets back.
        if (previous.ProductId != input.ProductId || previous.Quantity != input.Quantity
            || previous.ReasonCode != reason || previous.Note != note
            || previous.AsRecipe != input.AsRecipe || previous.BranchId != session.BranchId
            || previous.WarehouseId != session.WarehouseId)
        {
            return await FailAsync(Error.Conflict(ReplayConflict), ct).ConfigureAwait(false);
        }

        // Only the entry's product name is needed here; movement product names come with the
        // document query.
        var names = await NamesAsync([previous.ProductId], ct).ConfigureAwait(false);
        var moves = await documents.ListDocumentMovementsAsync(
            "Waste", new[] { previous.Id }, ct).ConfigureAwait(false);
        // A replay writes nothing, so the transaction is rolled back after reading.
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Success(ToView(previous, names.GetValueOrDefault(previous.ProductId, string.Empty),
            null, moves.Select(m => new StockDocumentMovementView(
                    m.ProductId, m.ProductName, m.Type, m.Quantity, m.UnitCost))
                .ToList()));
    }

    /// <summary>
    /// The total is derived from unit cost × quantity, not from the summed plan. For example,
    /// 3.3333 × 3 gives 9.9999 rather than 10.
    /// </summary>
    private static StockWasteView ToView(
        StockWasteEntry e, string productName, string? recordedByName,
        IReadOnlyList<StockDocumentMovementView> moves) =>
        new(e.Id, e.ProductId, productName, e.Quantity, e.ReasonCode, e.Note, e.AsRecipe,
            e.UnitCost, e.CostSource, Total(e.UnitCost, e.Quantity), e.RecordedBy, recordedByName, e.OccurredAtUtc, moves);

    /// <summary>Toplam maliyet (birim maliyetten TÜRETİLİR) ya da bilinmiyorsa null.</summary>
    private static decimal? Total(decimal? unitCost, decimal quantity) =>
        unitCost is null ? null : decimal.Round(unitCost.Value * quantity, 4, MidpointRounding.AwayFromZero);

    /// <summary>Verilen ürünlerin son alış birim maliyetleri.</summary>
    private async Task<Dictionary<Guid, decimal?>> CostsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns without querying. Ids the repository does not return are simply
        // absent, which callers read as a null cost.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, decimal?>();
        }

        return (await recipes.ListProductRefsAsync(ids, ct).ConfigureAwait(false))
            .ToDictionary(p => p.Id, p => p.LastPurchasePrice);
    }

    private async Task<Dictionary<Guid, string>> NamesAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct) =>
        (await recipes.ListProductRefsAsync(ids.Distinct().ToList(), ct).ConfigureAwait(false))
        .ToDictionary(p => p.Id, p => p.Name);

    /// <summary>
    /// Passes the session and the movement and level repositories to StockDocumentWriter and
    /// returns the movements it wrote, which feed the result view.
    /// </summary>
    private Task<List<StockMovement>> WriteMovementsAsync(
        IReadOnlyList<(Guid ProductId, decimal Quantity, decimal? Cost)> plan,
        StockMovementType type, RefDocumentType refType, Guid refId, string? note,
        DateTime now, decimal sign, CancellationToken ct) =>
        StockDocumentWriter.WriteAsync(plan, type, refType, refId, note, now, sign, session, movements, levels, ct);

    private async Task<Result<StockWasteView>> FailAsync(Error error, CancellationToken ct)
    {
        // Every failure inside an open transaction goes through here, so the transaction is closed
        // before the error is returned.
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<StockWasteView>(error);
    }

    /// <summary>Dönemdeki fire kayıtları, her birinin stok hareketleriyle birlikte.</summary>
    public async Task<Result<IReadOnlyList<StockWasteView>>> ListAsync(
        DateOnly from, DateOnly to, string timezoneId, CancellationToken ct = default)
    {
        // Turns the local From/To dates in the given time zone into UTC bounds, or fails before
        // any transaction starts.
        var period = PeriodResolver.Resolve(from, to, timezoneId);
        if (period.IsFailure)
        {
            return Result.Failure<IReadOnlyList<StockWasteView>>(period.Error);
        }

        // RepeatableRead lets the entry query and the movement query see the same snapshot, so
        // movements match the listed entries.
        await uow.BeginAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            var rows = await waste.ListAsync(period.Value.StartUtc, period.Value.EndUtc, ct).ConfigureAwait(false);
            var moves = (await documents.ListDocumentMovementsAsync(
                    "Waste", rows.Select(r => r.Id).ToList(), ct).ConfigureAwait(false))
                .ToLookup(m => m.RefDocumentId);
            // Keeps the row order returned by waste.ListAsync.
            IReadOnlyList<StockWasteView> ordered = rows.Select(r => new StockWasteView(
                r.Id, r.ProductId, r.ProductName, r.Quantity, r.ReasonCode, r.Note, r.AsRecipe,
                r.UnitCost, r.CostSource, Total(r.UnitCost, r.Quantity), r.RecordedBy, r.RecordedByName, r.OccurredAtUtc,
                moves[r.Id].Select(m => new StockDocumentMovementView(m.ProductId, m.ProductName, m.Type, m.Quantity, m.UnitCost)).ToList())).ToList();
            return Result.Success(ordered);
        }
        finally
        {
            // The listing only reads, so the transaction is always rolled back, whether it
            // succeeds or throws.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
