/*
 * Dapper-backed PostgreSQL store for products, scoped to the current tenant. Each write stamps
 * audit fields on the entity, runs its SQL inside the unit of work's transaction, and queues an
 * outbox record only when a row was actually written. The reads join units, taxes, categories,
 * stock and availability, and resolve one current price per product through lateral subqueries
 * that prefer a requested price list over the tenant's default list. The POS-facing reads then
 * attach modifier group ids with a second query. Every command passes Uow.Transaction, so reads
 * see uncommitted work from the same unit of work.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;
using Pellenex.Shared;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ProductRepository : DapperRepositoryBase<Product>, IProductRepository
{
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Supplies NowUtc for price validity windows, availability expiry and audit stamps. Each
    /// method reads it once, so every comparison in one query uses the same instant.
    /// </summary>
    private readonly IClock _clock;

    public ProductRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also passed as the entity name on every outbox record this class enqueues.
    /// </summary>
    protected override string TableName => "products";

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefault from throwing if duplicate SKUs exist. The method returns
    /// null when no live row of this tenant matches.
    /// </summary>
    public async Task<Product?> GetBySkuAsync(string sku, CancellationToken ct = default) =>
        await Uow.Connection.QuerySingleOrDefaultAsync<Product>(new CommandDefinition(
            "SELECT * FROM products WHERE sku = @Sku AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
            new { Sku = sku, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// Same shape as the SKU lookup, but keyed on plu_code, with the same null and duplicate
    /// behaviour.
    /// </summary>
    public async Task<Product?> GetByPluAsync(string pluCode, CancellationToken ct = default) =>
        await Uow.Connection.QuerySingleOrDefaultAsync<Product>(new CommandDefinition(
            "SELECT * FROM products WHERE plu_code = @Plu AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
            new { Plu = pluCode, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// Read-modify-write through UpdateAsync, so all updatable columns are rewritten from the
    /// loaded row, updated_at_utc is refreshed and an update outbox record is queued. An unknown id
    /// returns silently.
    /// </summary>
    public async Task SetImageVersionAsync(Guid id, int version, CancellationToken ct = default)
    {
        var product = await GetByIdAsync(id, ct).ConfigureAwait(false);
        if (product is null) return;

        product.ImageVersion = version;
        await UpdateAsync(product, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same path as SetImageVersionAsync; a missing product is ignored rather than reported.
    /// </summary>
    public async Task SetLastPurchasePriceAsync(Guid id, decimal price, CancellationToken ct = default)
    {
        var product = await GetByIdAsync(id, ct).ConfigureAwait(false);
        if (product is null) return;

        product.LastPurchasePrice = price;
        await UpdateAsync(product, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Audit fields are filled first because Dapper reads Id, TenantId and the timestamps from the
    /// entity as parameters. The serialized outbox payload therefore includes those stamped values.
    /// </summary>
    public override async Task InsertAsync(Product entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""

            INSERT INTO products
              (id, tenant_id, sku, name, description, manufacturer_code, brand, category_id, panel_id, unit_id, tax_id,
               is_weighted, plu_code, is_active, is_fixed_price, image_version, last_purchase_price, system_kind,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Sku, @Name, @Description, @ManufacturerCode, @Brand, @CategoryId, @PanelId, @UnitId, @TaxId,
               @IsWeighted, @PluCode, @IsActive, @IsFixedPrice, @ImageVersion, @LastPurchasePrice, @SystemKind,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);

            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Queued on the same transaction as the insert, so it commits or rolls back together with
        // the row.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// ON CONFLICT has no target, so a clash on any unique constraint leaves the row count at 0 and
    /// the method returns false. The entity is still stamped with an Id, tenant and timestamps even
    /// when nothing is inserted.
    /// </summary>
    public async Task<bool> InsertIfAbsentAsync(Product entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        var affected = await Uow.Connection.ExecuteAsync(new CommandDefinition("""

            INSERT INTO products
              (id, tenant_id, sku, name, description, manufacturer_code, brand, category_id, panel_id, unit_id, tax_id,
               is_weighted, plu_code, is_active, is_fixed_price, image_version, last_purchase_price, system_kind,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Sku, @Name, @Description, @ManufacturerCode, @Brand, @CategoryId, @PanelId, @UnitId, @TaxId,
               @IsWeighted, @PluCode, @IsActive, @IsFixedPrice, @ImageVersion, @LastPurchasePrice, @SystemKind,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted)
            ON CONFLICT DO NOTHING;

            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Only an exactly-one-row result counts as inserted; no outbox record is queued for a
        // skipped duplicate.
        var inserted = affected == 1;
        if (inserted)
            await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);

        return inserted;
    }

    public override async Task UpdateAsync(Product entity, CancellationToken ct = default)
    {
        FillAuditOnUpdate(entity);
        // The WHERE clause matches on the session tenant, not on entity.TenantId. tenant_id is
        // also absent from SET, so an update never moves a row between tenants, and an entity from
        // another tenant matches nothing.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        var affected = await Uow.Connection.ExecuteAsync(new CommandDefinition("""

            UPDATE products SET
              sku = @Sku,
              name = @Name,
              description = @Description,
              manufacturer_code = @ManufacturerCode,
              brand = @Brand,
              category_id = @CategoryId,
              panel_id = @PanelId,
              unit_id = @UnitId,
              tax_id = @TaxId,
              is_weighted = @IsWeighted,
              plu_code = @PluCode,
              is_active = @IsActive,
              is_fixed_price = @IsFixedPrice,
              image_version = @ImageVersion,
              -- Entity üzerinde taşınan alış fiyatı da yazılır; aksi halde ürün formundan/satır içi
              -- düzenlemeden gelen değer sessizce düşerdi (SetLastPurchasePriceAsync yalnız alış faturası yolu).
              last_purchase_price = @LastPurchasePrice,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId AND is_deleted = false;

            """, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // The payload is the entity as passed, with its refreshed UpdatedAtUtc. Nothing is queued
        // when no row matched.
        if (affected > 0)
            await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProductListItem>> ListWithCurrentPriceAsync(
        Guid? categoryId = null,
        Guid? panelId = null,
        Guid? priceListId = null,
        string? search = null,
        Guid? branchId = null,
        Guid? warehouseId = null,
        CancellationToken ct = default,
        int? limit = null,
        int offset = 0,
        IReadOnlyCollection<Guid>? ids = null,
        bool includeInactive = false)
    {
        // Each pattern returned adds one AND group, so a row must match every pattern in at least
        // one of name, SKU, manufacturer code, brand or a live barcode. When no patterns come
        // back, no search filter is added and ordering falls back to name.
        var patterns = TurkishSearch.LikePatterns(search, 5);
        var searchClause = new System.Text.StringBuilder();
        var p = new DynamicParameters();
        for (var i = 0; i < patterns.Count; i++)
        {
            // The text columns go through tr_fold before LIKE, while barcode codes are compared as
            // stored. The numbered names S0, S1 and so on let each pattern bind separately.
            searchClause.Append($@"
  AND (tr_fold(p.name) LIKE @S{i} OR tr_fold(p.sku) LIKE @S{i} OR tr_fold(p.manufacturer_code) LIKE @S{i}
       OR tr_fold(p.brand) LIKE @S{i}
       OR EXISTS (SELECT 1 FROM barcodes sb WHERE sb.product_id = p.id AND sb.is_deleted = false
                  AND sb.tenant_id = @TenantId AND sb.code LIKE @S{i}))");
            p.Add($"S{i}", patterns[i]);
        }

        // With a search, a row whose folded SKU equals the folded trimmed search, or that has a
        // barcode exactly equal to the raw trimmed search, sorts ahead of mere partial matches.
        // p.id breaks name ties so pages stay stable between calls.
        string orderBy = patterns.Count > 0
            ? "ORDER BY (CASE WHEN tr_fold(p.sku) = @Exact OR EXISTS (SELECT 1 FROM barcodes eb WHERE eb.product_id = p.id\r\n                  AND eb.is_deleted = false AND eb.tenant_id = @TenantId AND eb.code = @ExactRaw) THEN 0 ELSE 1 END), p.name, p.id"
            : "ORDER BY p.name, p.id";
        // Both exact-match parameters are bound even without patterns; an unused parameter is
        // harmless, and ExactRaw becomes empty when search is null.
        p.Add("Exact", TurkishSearch.Fold(search?.Trim()));
        p.Add("ExactRaw", search?.Trim() ?? string.Empty);

        // Appended to the search text so it lands inside WHERE. An empty collection yields no
        // rows, because ANY over an empty array is never true.
        if (ids is not null) { searchClause.Append(" AND p.id = ANY(@Ids)"); p.Add("Ids", ids.ToArray()); }
        // Without a limit every matching row is returned in one result.
        var paging = limit is null ? string.Empty : "\nLIMIT @Limit OFFSET @Offset";

        // The returned price is the branch-menu price (bo) when there is one and the chosen price
        // row is from the default list or missing. A price from a requested non-default list still
        // wins, and otherwise the price list amount or 0 is used. Rows the branch menu marks
        // closed (bpa) are dropped. A product counts as unavailable only while its flag is set and
        // the until time is null or in the future. Once that time passes it is available again and
        // unavailable_until_utc reads null. stock_quantity is null when no stock row matches.
        var sql = $"""

            SELECT p.id, p.name, c.name AS category_name,
                   CASE WHEN (bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id)) THEN bo.price ELSE COALESCE(pr.amount, 0) END AS price,
                   u.code AS unit_code,
                   p.image_version,
                   p.tax_id, t.rate AS tax_rate, t.is_inclusive AS tax_inclusive,
                   p.unit_id, p.is_fixed_price,
                   sl.quantity AS stock_quantity,
                   NOT COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @NowUtc), false) AS is_available,
                   CASE WHEN COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @NowUtc), false)
                        THEN pa.unavailable_until_utc ELSE NULL END AS unavailable_until_utc,
                   u.allows_fractional AS unit_allows_fractional, u.decimals AS unit_decimals,
                   p.sku, p.manufacturer_code, p.brand, p.is_active
            FROM products p
            JOIN units u ON u.id = p.unit_id
            JOIN taxes t ON t.id = p.tax_id
            LEFT JOIN categories c ON c.id = p.category_id
            LEFT JOIN stock_levels sl
              ON sl.product_id = p.id AND sl.branch_id = @BranchId AND sl.warehouse_id = @WarehouseId
              AND sl.is_deleted = false AND sl.tenant_id = @TenantId
            LEFT JOIN product_availability pa
              ON pa.product_id = p.id AND pa.branch_id = @BranchId AND pa.tenant_id = @TenantId AND pa.is_deleted = false
            LEFT JOIN LATERAL (SELECT id FROM price_lists
              WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
            LEFT JOIN LATERAL (
              SELECT pr.amount, pr.price_list_id FROM prices pr
              WHERE pr.product_id = p.id
                AND pr.price_list_id IN (COALESCE((SELECT pl2.id FROM price_lists pl2 WHERE pl2.id = @PriceListId AND pl2.is_active AND pl2.is_deleted = false AND pl2.tenant_id = @TenantId), dl.id), dl.id)
                AND pr.valid_from_utc <= @NowUtc AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                AND pr.is_deleted = false AND pr.tenant_id = @TenantId
              ORDER BY (pr.price_list_id = @PriceListId) DESC, pr.valid_from_utc DESC LIMIT 1
            ) pr ON true{BranchMenuSql.JoinsAt("@NowUtc")}
            WHERE p.tenant_id = @TenantId
              AND p.is_deleted = false
              AND (p.is_active = true OR @IncludeInactive)
              AND p.system_kind IS NULL
              AND NOT COALESCE(bpa.is_closed, false)
              AND (@CategoryId IS NULL OR p.category_id = @CategoryId)
              AND (@PanelId IS NULL OR p.panel_id = @PanelId){searchClause}
            {orderBy}{paging};
            """;

        // An explicit DbType lets a null still reach the server as a typed value, so the
        // @CategoryId IS NULL and @PanelId IS NULL tests work as optional filters.
        p.Add("CategoryId", categoryId, DbType.Guid);
        p.Add("PanelId", panelId, DbType.Guid);
        // The price subquery considers the requested list only if it is an active list of this
        // tenant, and always considers the default list. It prefers the requested list, then the
        // latest valid_from. For example, if list L has 12 and the default has 10, the price is
        // 12; if L has no current price, or L is inactive, the price is 10; with no price at all
        // it is 0.
        p.Add("PriceListId", priceListId, DbType.Guid);
        p.Add("BranchId", branchId ?? Guid.Empty);
        p.Add("WarehouseId", warehouseId ?? Guid.Empty);
        p.Add("TenantId", _tenant.TenantId);
        p.Add("NowUtc", _clock.UtcNow);
        // Lets inactive products through; soft-deleted and system-kind products stay excluded
        // either way.
        p.Add("IncludeInactive", includeInactive);
        if (limit is not null)
        {
            // Clamped to the range 1 to 500, so a limit of 0 becomes 1 and a limit of 1000 becomes
            // 500. A negative offset becomes 0.
            p.Add("Limit", Math.Clamp(limit.Value, 1, 500));
            p.Add("Offset", Math.Max(0, offset));
        }

        var rows = await Uow.Connection.QueryAsync<ProductListItem>(
            new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Modifier groups come from a second query, since joining them here would multiply the
        // product rows.
        return await AttachModifierGroupIdsAsync(rows.AsList(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prices come only from the default list, stock comes from the given branch and warehouse, and
    /// inactive products are included. The barcode join multiplies rows, so GROUP BY collapses them
    /// into one row per product. string_agg joins the codes with '|' in code order, and the FILTER
    /// clause leaves the value null for a product with no barcodes. tax_percent is the rate times
    /// 100, so a rate of 0.18 gives 18. The well-known misc product and system-kind products are
    /// left out.
    /// </summary>
    public async Task<IReadOnlyList<ProductCsvExportRow>> ListForCsvExportAsync(Guid branchId, Guid warehouseId, CancellationToken ct = default)
    {
        const string sql = """

            SELECT p.sku,
                   p.name,
                   c.name AS category_name,
                   u.name AS unit_name,
                   (t.rate * 100) AS tax_percent,
                   COALESCE(pr.amount, 0) AS price,
                   p.last_purchase_price,
                   sl.reorder_level,
                   COALESCE(sl.quantity, 0) AS stock_quantity,
                   string_agg(b.code, '|' ORDER BY b.code) FILTER (WHERE b.id IS NOT NULL) AS barcodes,
                   p.is_active,
                   p.is_weighted,
                   p.plu_code,
                   p.manufacturer_code,
                   p.brand
            FROM products p
            JOIN units u ON u.id = p.unit_id AND u.is_deleted = false
            JOIN taxes t ON t.id = p.tax_id AND t.is_deleted = false
            LEFT JOIN categories c ON c.id = p.category_id AND c.is_deleted = false
            LEFT JOIN LATERAL (SELECT id FROM price_lists
              WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
            LEFT JOIN LATERAL (
                SELECT amount FROM prices pr
                WHERE pr.product_id = p.id
                  AND pr.price_list_id = dl.id
                  AND pr.valid_from_utc <= @NowUtc
                  AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                  AND pr.is_deleted = false
                  AND pr.tenant_id = @TenantId
                ORDER BY pr.valid_from_utc DESC
                LIMIT 1
            ) pr ON true
            LEFT JOIN stock_levels sl
              ON sl.product_id = p.id AND sl.branch_id = @BranchId AND sl.warehouse_id = @WarehouseId AND sl.is_deleted = false
            LEFT JOIN barcodes b ON b.product_id = p.id AND b.is_deleted = false
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false
              AND p.id <> @MiscProduct AND p.system_kind IS NULL
            GROUP BY p.id, p.sku, p.name, c.name, u.name, t.rate, pr.amount,
                     p.last_purchase_price, sl.reorder_level, sl.quantity, p.is_active,
                     p.is_weighted, p.plu_code, p.manufacturer_code, p.brand
            ORDER BY p.sku;
            """;

        // The same parameter shape as the management list, with one NowUtc value shared by all the
        // price validity checks.
        var rows = await Uow.Connection.QueryAsync<ProductCsvExportRow>(
            new CommandDefinition(sql, new { BranchId = branchId, WarehouseId = warehouseId, MiscProduct = WellKnownIds.MiscProduct, _tenant.TenantId, NowUtc = _clock.UtcNow }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Returns one row per product, ordered by name, including inactive products. The price comes
    /// from the default list and falls back to 0, and stock quantity falls back to 0 when the
    /// branch and warehouse have no stock row.
    /// </summary>
    public async Task<IReadOnlyList<ProductManagementRow>> ListForManagementAsync(Guid branchId, Guid warehouseId, CancellationToken ct = default)
    {
        const string sql = """

            SELECT p.id,
                   p.sku,
                   p.name,
                   p.category_id,
                   c.name AS category_name,
                   p.unit_id,
                   COALESCE(u.code, '') AS unit_code,
                   p.tax_id,
                   t.rate AS tax_rate,
                   t.is_inclusive AS tax_inclusive,
                   COALESCE(pr.amount, 0) AS price,
                   p.last_purchase_price,
                   sl.reorder_level,
                   COALESCE(sl.quantity, 0) AS stock_quantity,
                   p.is_active,
                   p.is_fixed_price,
                   p.image_version,
                   p.is_weighted,
                   p.plu_code,
                   p.panel_id,
                   p.consumption_policy,
                   p.manufacturer_code,
                   p.brand,
                   p.fiscal_section_no
            FROM products p
            JOIN units u ON u.id = p.unit_id AND u.is_deleted = false
            JOIN taxes t ON t.id = p.tax_id AND t.is_deleted = false
            LEFT JOIN categories c ON c.id = p.category_id AND c.is_deleted = false
            LEFT JOIN LATERAL (SELECT id FROM price_lists
              WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
            LEFT JOIN LATERAL (
                SELECT amount FROM prices pr
                WHERE pr.product_id = p.id
                  AND pr.price_list_id = dl.id
                  AND pr.valid_from_utc <= @NowUtc
                  AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                  AND pr.is_deleted = false
                  AND pr.tenant_id = @TenantId
                ORDER BY pr.valid_from_utc DESC
                LIMIT 1
            ) pr ON true
            -- tenant_id join'de de süzülür: bu tabloda satır çoğaltabilecek tek join budur
            -- (aynı branch+product+warehouse başka tenant'ta da bulunabilir; leak-guard deseni).
            LEFT JOIN stock_levels sl
              ON sl.product_id = p.id AND sl.branch_id = @BranchId AND sl.warehouse_id = @WarehouseId
             AND sl.tenant_id = @TenantId AND sl.is_deleted = false
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false
              AND p.id <> @MiscProduct AND p.system_kind IS NULL
            ORDER BY p.name;
            """;

        var rows = await Uow.Connection.QueryAsync<ProductManagementRow>(
            new CommandDefinition(sql, new { BranchId = branchId, WarehouseId = warehouseId, MiscProduct = WellKnownIds.MiscProduct, _tenant.TenantId, NowUtc = _clock.UtcNow }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Only active, weighted products with a non-blank PLU are returned, ordered by PLU.
    /// tax_percent is the rate times 100. The ::uuid cast gives a null parameter a type. With no
    /// list requested, pl.id = NULL is never true, so only default-list rows qualify and the first
    /// ORDER BY key ties.
    /// </summary>
    public async Task<IReadOnlyList<ScalePluRow>> ListForScalePluAsync(Guid? priceListId = null, CancellationToken ct = default)
    {
        const string sql = """

            SELECT p.plu_code,
                   p.sku,
                   p.name,
                   pr.amount AS price,
                   COALESCE(u.code, '') AS unit_code,
                   (t.rate * 100) AS tax_percent
            FROM products p
            JOIN taxes t ON t.id = p.tax_id AND t.is_deleted = false
            LEFT JOIN units u ON u.id = p.unit_id AND u.is_deleted = false
            -- İstenen fiyat listesi verilmişse ONA, verilmemişse varsayılana bakılır; istenen listede
            -- fiyat yoksa varsayılana düşülür (etiket yazdırmadaki fallback deseniyle aynı).
            LEFT JOIN LATERAL (
                SELECT amount FROM prices pr
                JOIN price_lists pl ON pl.id = pr.price_list_id AND pl.is_deleted = false AND pl.tenant_id = @TenantId
                WHERE pr.product_id = p.id
                  AND (pl.id = @PriceListId::uuid OR pl.is_default = true)
                  AND pr.valid_from_utc <= @NowUtc
                  AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                  AND pr.is_deleted = false
                  AND pr.tenant_id = @TenantId
                ORDER BY (pl.id = @PriceListId::uuid) DESC, pr.valid_from_utc DESC
                LIMIT 1
            ) pr ON true
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false
              AND p.is_active = true
              AND p.is_weighted = true
              AND p.plu_code IS NOT NULL AND btrim(p.plu_code) <> ''
              -- FİYATI OLMAYAN ÜRÜN DIŞARIDA BIRAKILIR: COALESCE(...,0) teraziye 0 TL yükler ve
              -- ürün kasada bedavaya satılır. Eksik ürün, bedava satılan üründen iyidir.
              AND pr.amount IS NOT NULL
            ORDER BY p.plu_code;
            """;

        // PriceListId may be null; in that case the default list alone decides the price, as the
        // SQL shows.
        var rows = await Uow.Connection.QueryAsync<ScalePluRow>(
            new CommandDefinition(sql, new { _tenant.TenantId, PriceListId = priceListId,
                NowUtc = _clock.UtcNow }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Rows come back in the order of the ids passed, via array_position. A product listed twice
    /// appears once, at its first position. The barcode shown is the primary one if any, otherwise
    /// the lowest code. Prices follow the same requested-then-default rule as the POS list, falling
    /// back to 0. Inactive and system-kind products are still returned here.
    /// </summary>
    public async Task<IReadOnlyList<ProductLabelRow>> ListForLabelsAsync(
        IReadOnlyList<Guid> ids, Guid? priceListId = null, CancellationToken ct = default)
    {
        const string sql = """

            SELECT p.id,
                   p.sku,
                   p.name,
                   COALESCE(pr.amount, 0) AS price,
                   bc.code AS primary_barcode,
                   COALESCE(u.name, '') AS unit_name
            FROM products p
            -- LEFT JOIN: birimi soft-delete edilmiş ürün, id ile açıkça istendiğinde sessizce düşmesin.
            LEFT JOIN units u ON u.id = p.unit_id AND u.is_deleted = false
            LEFT JOIN LATERAL (
                SELECT b.code
                FROM barcodes b
                WHERE b.product_id = p.id
                  AND b.is_deleted = false
                ORDER BY b.is_primary DESC, b.code
                LIMIT 1
            ) bc ON true
            LEFT JOIN LATERAL (
                SELECT id
                FROM price_lists
                WHERE is_default = true
                  AND is_deleted = false
                  AND tenant_id = @TenantId
                LIMIT 1
            ) dl ON true
            LEFT JOIN LATERAL (
                SELECT pr.amount, pr.price_list_id
                FROM prices pr
                WHERE pr.product_id = p.id
                  AND pr.price_list_id IN (
                      COALESCE((SELECT pl2.id
                                FROM price_lists pl2
                                WHERE pl2.id = @PriceListId
                                  AND pl2.is_active
                                  AND pl2.is_deleted = false
                                  AND pl2.tenant_id = @TenantId), dl.id),
                      dl.id)
                  AND pr.valid_from_utc <= @NowUtc
                  AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                  AND pr.is_deleted = false
                  AND pr.tenant_id = @TenantId
                ORDER BY (pr.price_list_id = @PriceListId) DESC, pr.valid_from_utc DESC
                LIMIT 1
            ) pr ON true
            WHERE p.id = ANY(@Ids)
              AND p.tenant_id = @TenantId
              AND p.is_deleted = false
            ORDER BY array_position(@Ids, p.id);
            """;

        // ids is sent as an array, so ANY and array_position work on one bound value.
        var rows = await Uow.Connection.QueryAsync<ProductLabelRow>(
            new CommandDefinition(sql,
                new { Ids = ids.ToArray(), PriceListId = priceListId, _tenant.TenantId, NowUtc = _clock.UtcNow },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Selects the same columns as a POS list row for a single product, but takes the price from
    /// the price lists only, without the branch-menu override and the closed-item filter that
    /// ListWithCurrentPriceAsync adds.
    /// </summary>
    public async Task<ProductListItem?> GetListItemByIdAsync(Guid id, Guid? priceListId = null, Guid? branchId = null, Guid? warehouseId = null, CancellationToken ct = default, bool includeInactive = false)
    {
        const string sql = """

            SELECT p.id, p.name, c.name AS category_name,
                   COALESCE(pr.amount, 0) AS price,
                   u.code AS unit_code,
                   p.image_version,
                   p.tax_id, t.rate AS tax_rate, t.is_inclusive AS tax_inclusive,
                   p.unit_id, p.is_fixed_price,
                   sl.quantity AS stock_quantity,
                   NOT COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @NowUtc), false) AS is_available,
                   CASE WHEN COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @NowUtc), false)
                        THEN pa.unavailable_until_utc ELSE NULL END AS unavailable_until_utc,
                   u.allows_fractional AS unit_allows_fractional, u.decimals AS unit_decimals,
                   p.sku, p.manufacturer_code, p.brand, p.is_active
            FROM products p
            JOIN units u ON u.id = p.unit_id
            JOIN taxes t ON t.id = p.tax_id
            LEFT JOIN categories c ON c.id = p.category_id
            LEFT JOIN stock_levels sl
              ON sl.product_id = p.id AND sl.branch_id = @BranchId AND sl.warehouse_id = @WarehouseId
              AND sl.is_deleted = false AND sl.tenant_id = @TenantId
            LEFT JOIN product_availability pa
              ON pa.product_id = p.id AND pa.branch_id = @BranchId AND pa.tenant_id = @TenantId AND pa.is_deleted = false
            LEFT JOIN LATERAL (SELECT id FROM price_lists
              WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
            LEFT JOIN LATERAL (
              SELECT pr.amount, pr.price_list_id FROM prices pr
              WHERE pr.product_id = p.id
                AND pr.price_list_id IN (COALESCE((SELECT pl2.id FROM price_lists pl2 WHERE pl2.id = @PriceListId AND pl2.is_active AND pl2.is_deleted = false AND pl2.tenant_id = @TenantId), dl.id), dl.id)
                AND pr.valid_from_utc <= @NowUtc AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
                AND pr.is_deleted = false AND pr.tenant_id = @TenantId
              ORDER BY (pr.price_list_id = @PriceListId) DESC, pr.valid_from_utc DESC LIMIT 1
            ) pr ON true
            WHERE p.id = @Id AND p.tenant_id = @TenantId AND p.is_deleted = false AND (p.is_active = true OR @IncludeInactive)
              AND p.system_kind IS NULL
            LIMIT 1;
            """;

        var item = await Uow.Connection.QuerySingleOrDefaultAsync<ProductListItem>(
            new CommandDefinition(sql, new { Id = id, PriceListId = priceListId, BranchId = branchId ?? Guid.Empty, WarehouseId = warehouseId ?? Guid.Empty, _tenant.TenantId, NowUtc = _clock.UtcNow, IncludeInactive = includeInactive }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Null when the id is unknown, belongs to another tenant, is soft-deleted, is a system
        // product, or is inactive without includeInactive.
        if (item is null) return null;

        // Reuses the list enricher on a one-element array; it returns exactly one row for one
        // input.
        var withGroups = await AttachModifierGroupIdsAsync(new[] { item }, ct).ConfigureAwait(false);
        return withGroups[0];
    }

    /// <summary>
    /// Loads links for all given products in one query, counting only active, non-deleted groups.
    /// Results are ordered by sort_order, and GroupBy keeps that order, so each array lists groups
    /// in display order. A product with no links gets an empty array, never null. New records are
    /// built with with, leaving the input rows unchanged.
    /// </summary>
    private async Task<IReadOnlyList<ProductListItem>> AttachModifierGroupIdsAsync(IReadOnlyList<ProductListItem> rows, CancellationToken ct)
    {
        // Skips the database round trip when there is nothing to enrich.
        if (rows.Count == 0) return rows;

        const string sql = """

            SELECT pmg.product_id, pmg.group_id
            FROM product_modifier_groups pmg
            JOIN modifier_groups mg ON mg.id = pmg.group_id AND mg.is_deleted = false AND mg.is_active = true
            WHERE pmg.product_id = ANY(@Ids) AND pmg.is_deleted = false AND pmg.tenant_id = @TenantId
            ORDER BY pmg.product_id, pmg.sort_order;
            """;

        var links = await Uow.Connection.QueryAsync<(Guid ProductId, Guid GroupId)>(
            new CommandDefinition(sql, new { Ids = rows.Select(r => r.Id).ToArray(), _tenant.TenantId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        var byProduct = links
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(l => l.GroupId).ToArray());

        return rows
            .Select(r => r with { ModifierGroupIds = byProduct.TryGetValue(r.Id, out var groupIds) ? groupIds : Array.Empty<Guid>() })
            .ToList();
    }

    /// <summary>
    /// Keeps a caller-supplied Id and CreatedAtUtc, generating them only when unset. TenantId is
    /// always overwritten with the session tenant, so an insert cannot target another tenant.
    /// UpdatedAtUtc starts equal to the creation time when both are filled here.
    /// </summary>
    private void FillAuditOnInsert(Product entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }

    /// <summary>
    /// Only the timestamp is refreshed; ownership and creation fields are left as loaded.
    /// </summary>
    private void FillAuditOnUpdate(Product entity)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
    }
}
