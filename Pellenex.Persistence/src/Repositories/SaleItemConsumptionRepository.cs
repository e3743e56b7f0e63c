/*
 * Stores and reads the sale item consumption ledger with Dapper, running every command on the unit
 * of work's shared connection and transaction and filtering or stamping every row with the current
 * tenant id. InsertAsync fills identity, tenant and audit fields on the passed object before
 * writing it. The list methods read entries per sale item or per sale. LockLedgerAsync takes row
 * locks that last only as long as the enclosing transaction. The remaining queries are diagnostics
 * over a half-open [fromUtc, toUtc) window, or over the whole tenant for stock cache checks.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class SaleItemConsumptionRepository : ISaleItemConsumptionRepository
{
    /// <summary>
    /// Every command passes _uow.Transaction, so reads and writes here join whatever transaction
    /// the unit of work has open.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Used only by InsertAsync to stamp audit times.
    /// </summary>
    private readonly IClock _clock;

    public SaleItemConsumptionRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    public async Task InsertAsync(SaleItemConsumption consumption, CancellationToken ct = default)
    {
        // A caller-supplied Id is kept; a new one is generated only when Id is empty.
        if (consumption.Id == Guid.Empty) consumption.Id = Guid.NewGuid();
        // Any TenantId set by the caller is overwritten, so rows can only be written for the
        // current tenant.
        consumption.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // CreatedAtUtc is kept when the caller set it, while UpdatedAtUtc always becomes now; the
        // passed object is mutated, so the caller sees these stamped values after the call.
        if (consumption.CreatedAtUtc == default) consumption.CreatedAtUtc = now;
        consumption.UpdatedAtUtc = now;
        consumption.IsDeleted = false;
        consumption.RowVersion = 0;

        const string sql = """
            INSERT INTO sale_item_consumptions
              (id, tenant_id, sale_item_id, event_id, ingredient_product_id, quantity, line_quantity, unit_cost, cost_source,
               stock_movement_id, recipe_id, status, occurred_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @SaleItemId, @EventId, @IngredientProductId, @Quantity, @LineQuantity, @UnitCost, @CostSource,
               @StockMovementId, @RecipeId, @Status, @OccurredAtUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
            """;
        // The consumption object serves as the parameter template for all other columns; the two
        // Add calls set Status and CostSource by name with DbType.String.
        var p = new DynamicParameters(consumption);
        // Status/CostSource enum alanları DbType.String ile düz string olarak bağlanır (enum-as-string).
        p.Add("Status", consumption.Status, System.Data.DbType.String);
        p.Add("CostSource", consumption.CostSource, System.Data.DbType.String);
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, p, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SaleItemConsumption>> ListBySaleItemIdsAsync(
        IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default)
    {
        // Empty input returns an empty array without a database round trip.
        if (saleItemIds.Count == 0) return Array.Empty<SaleItemConsumption>();
        // Soft-deleted entries are excluded, and ties on occurred_at_utc fall back to
        // created_at_utc and then id, so the order is stable.
        const string sql = """
            SELECT * FROM sale_item_consumptions
            WHERE tenant_id = @TenantId AND sale_item_id = ANY(@Ids) AND is_deleted = false
            ORDER BY occurred_at_utc, created_at_utc, id;
            """;
        // The ids are bound as an array for ANY(@Ids).
        var rows = await _uow.Connection.QueryAsync<SaleItemConsumption>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, Ids = saleItemIds.ToArray() }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Row locks taken here last until the unit of work's transaction ends, so this should be
    /// called inside that transaction before entries are read or changed.
    /// </summary>
    public async Task LockLedgerAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default)
    {
        // Empty input takes no locks.
        if (saleItemIds.Count == 0) return;
        // Deleted rows are locked too, since there is no is_deleted filter. Locking in
        // sale_item_id, id order gives concurrent callers the same acquisition order. Sale items
        // that have no entries yet get no lock.
        const string sql = """
            SELECT id FROM sale_item_consumptions
            WHERE tenant_id = @TenantId AND sale_item_id = ANY(@Ids)
            ORDER BY sale_item_id, id
            FOR UPDATE;
            """;
        // The selected ids are discarded; only the locking side effect matters.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, Ids = saleItemIds.ToArray() }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SaleConsumptionItemRow>> ListSaleItemsAsync(Guid saleId, CancellationToken ct = default)
    {
        // The LEFT JOIN keeps items without a recipe, which get a null recipe_version. Deleted
        // items are returned and flagged through is_deleted rather than filtered out.
        const string sql = """
            SELECT si.id AS sale_item_id, si.product_id, si.product_name_snapshot AS product_name, si.quantity,
                   si.prep_state, si.consumption_policy, si.recipe_id, r.version AS recipe_version, si.is_deleted
            FROM sale_items si
            LEFT JOIN recipes r ON r.id = si.recipe_id
            WHERE si.sale_id = @SaleId AND si.tenant_id = @TenantId
            ORDER BY si.line_number, si.id;
            """;
        // state/policy düz string (DapperConventions).
        var rows = await _uow.Connection.QueryAsync<SaleConsumptionItemRow>(new CommandDefinition(
            sql, new { SaleId = saleId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<SaleConsumptionEntryRow>> ListEntriesBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        // The inner join on sale_items ties entries to the sale. The LEFT JOIN on products keeps
        // entries whose ingredient is null or missing, with a null ingredient_name.
        const string sql = """
            SELECT c.id, c.sale_item_id, c.event_id, c.ingredient_product_id, p.name AS ingredient_name,
                   c.quantity, c.unit_cost, c.cost_source, c.stock_movement_id, c.recipe_id, c.status, c.occurred_at_utc
            FROM sale_item_consumptions c
            JOIN sale_items si ON si.id = c.sale_item_id
            LEFT JOIN products p ON p.id = c.ingredient_product_id
            WHERE si.sale_id = @SaleId AND c.tenant_id = @TenantId AND c.is_deleted = false
            ORDER BY c.occurred_at_utc, c.created_at_utc, c.id;
            """;
        // cost_source/status düz string (DapperConventions).
        var rows = await _uow.Connection.QueryAsync<SaleConsumptionEntryRow>(new CommandDefinition(
            sql, new { SaleId = saleId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<ConsumptionEventMismatchRow>> ListEventCountMismatchesAsync(
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // Sayı-bazlı tanı: gönderilmiş Direct/Recipe satırlarında Consumed+MissingRecipe girişlerin farklı event_id sayısı 1 değilse listelenir.
        // Misc ürünü tanı dışıdır.
        // Kısmi taşımayla bölünmüş satır, kendi tüketimi yokken tüketim özgün satırdaysa dışlanır.
        const string sql = """
            SELECT si.sale_id, si.id AS sale_item_id, si.product_id, si.product_name_snapshot AS product_name,
                   si.consumption_policy,
                   (SELECT COUNT(DISTINCT c.event_id) FROM sale_item_consumptions c
                    WHERE c.sale_item_id = si.id AND c.is_deleted = false
                      AND c.status IN ('Consumed', 'MissingRecipe'))::int AS event_count,
                   si.fired_at_utc
            FROM sale_items si
            WHERE si.tenant_id = @TenantId
              AND si.prep_state = 'Sent'
              AND si.consumption_policy IN ('Direct', 'Recipe')
              AND si.product_id <> @MiscProductId
              AND si.fired_at_utc >= @FromUtc AND si.fired_at_utc < @ToUtc
              AND (SELECT COUNT(DISTINCT c.event_id) FROM sale_item_consumptions c
                   WHERE c.sale_item_id = si.id AND c.is_deleted = false
                     AND c.status IN ('Consumed', 'MissingRecipe')) <> 1
              -- R31: kısmi taşımayla bölünmüş gönderilmiş satırın tüketimi özgün satırdadır (tüketim yeri değişmez).
              AND NOT (si.split_from_sale_item_id IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM sale_item_consumptions own
                                       WHERE own.sale_item_id = si.id AND own.is_deleted = false)
                       AND EXISTS (SELECT 1 FROM sale_item_consumptions origin
                                   WHERE origin.sale_item_id = si.split_from_sale_item_id AND origin.is_deleted = false
                                     AND origin.status IN ('Consumed', 'MissingRecipe')))
            ORDER BY si.fired_at_utc, si.id;
            """;
        // The window applies to fired_at_utc, including fromUtc and excluding toUtc.
        var rows = await _uow.Connection.QueryAsync<ConsumptionEventMismatchRow>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, MiscProductId = WellKnownIds.MiscProduct, FromUtc = fromUtc, ToUtc = toUtc },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<MissingRecipeRow>> ListMissingRecipesAsync(
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // Returns one row per MissingRecipe entry rather than per sale item, so an item with two
        // such entries appears twice; the window applies to occurred_at_utc.
        const string sql = """
            SELECT si.sale_id, si.id AS sale_item_id, si.product_id, si.product_name_snapshot AS product_name,
                   si.quantity, c.occurred_at_utc
            FROM sale_item_consumptions c
            JOIN sale_items si ON si.id = c.sale_item_id
            WHERE c.tenant_id = @TenantId AND c.is_deleted = false AND c.status = 'MissingRecipe'
              AND c.occurred_at_utc >= @FromUtc AND c.occurred_at_utc < @ToUtc
            ORDER BY c.occurred_at_utc, c.id;
            """;
        var rows = await _uow.Connection.QueryAsync<MissingRecipeRow>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<UnknownCostIngredientRow>> ListUnknownCostIngredientsAsync(
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // Only Consumed entries with cost_source Unknown and a non-null ingredient are counted,
        // grouped per ingredient. A missing product row gives an empty name instead of null.
        const string sql = """
            SELECT c.ingredient_product_id, COALESCE(p.name, '') AS ingredient_name,
                   COUNT(*)::int AS entry_count, SUM(c.quantity) AS total_quantity
            FROM sale_item_consumptions c
            LEFT JOIN products p ON p.id = c.ingredient_product_id
            WHERE c.tenant_id = @TenantId AND c.is_deleted = false AND c.status = 'Consumed'
              AND c.cost_source = 'Unknown' AND c.ingredient_product_id IS NOT NULL
              AND c.occurred_at_utc >= @FromUtc AND c.occurred_at_utc < @ToUtc
            GROUP BY c.ingredient_product_id, p.name
            ORDER BY p.name, c.ingredient_product_id;
            """;
        var rows = await _uow.Connection.QueryAsync<UnknownCostIngredientRow>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<int> CountReversedAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // COUNT is cast to int so the scalar maps onto the int result type.
        const string sql = """
            SELECT COUNT(*)::int FROM sale_item_consumptions
            WHERE tenant_id = @TenantId AND is_deleted = false AND status = 'Reversed'
              AND occurred_at_utc >= @FromUtc AND occurred_at_utc < @ToUtc;
            """;
        return await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StockCacheDifferenceRow>> ListStockCacheDifferencesAsync(CancellationToken ct = default)
    {
        // Ledger toplamı (stock_movements SUM) ile stock_levels.quantity önbelleği karşılaştırılır; yalnız farklı olanlar döner.
        const string sql = """
            SELECT sl.branch_id, sl.warehouse_id, sl.product_id, COALESCE(p.name, '') AS product_name,
                   sl.quantity AS cached_quantity, COALESCE(m.total, 0) AS ledger_quantity,
                   sl.quantity - COALESCE(m.total, 0) AS difference
            FROM stock_levels sl
            LEFT JOIN products p ON p.id = sl.product_id
            LEFT JOIN LATERAL (
                SELECT SUM(sm.quantity) AS total FROM stock_movements sm
                WHERE sm.tenant_id = sl.tenant_id AND sm.branch_id = sl.branch_id
                  AND sm.product_id = sl.product_id AND sm.warehouse_id = sl.warehouse_id
                  AND sm.is_deleted = false) m ON true
            WHERE sl.tenant_id = @TenantId AND sl.is_deleted = false
              AND sl.quantity <> COALESCE(m.total, 0)
            ORDER BY p.name, sl.product_id;
            """;
        // No time window applies; every non-deleted stock level of the tenant is checked.
        var rows = await _uow.Connection.QueryAsync<StockCacheDifferenceRow>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }
}
