/*
 * Reads the sellable menu catalogue for the current tenant and one branch at a given instant,
 * using Dapper on the unit of work's connection and transaction. GetProductSaleStateAsync resolves
 * one product's price and availability. ListActiveMenuAsync and GetMenuHashAsync share
 * ListActiveMenuCoreAsync, which runs one flat SQL join, folds the rows into product snapshots,
 * applies the optional TimedPriceEngine override and then turns percent modifier options into
 * amounts. Only ListActiveMenuAsync adds the translation and food-info layer through
 * WithI18nAsync, so the hash depends only on priced, sellable data. The tenant id always comes
 * from ITenantContext and is passed as a parameter to each query.
 */
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Katalog okumaları — IQueryable sızdırılmaz; transaction (RLS tenant) connection'dan.
/// <para>
/// <b>Hybrid Branch Menü Modeli:</b>
/// <list type="bullet">
///   <item/> <b>Fiyat:</b> İstenen (aktif) fiyat listesi, yoksa varsayılan liste + zaman-penceresi +
///   şube-fiyat override; <b>ikisi de yoksa → 0,00</b>. <c>valid_from_utc</c> geride kalıp
///   <c>valid_to_utc</c> dolmadıysa geçerli.
///   <item/> <b>Kullanılabilirlik:</b> <c>product_availability</c>; <c>unavailable_until_utc</c> geçince
///   ürün kendiliğinden yeniden satılabilir olur.
///   <item/> <b>Şube:</b> şube fiyat override'ı ve şubede kapalı ürünler.
///   <item/> <b>Birleşik Kural:</b>
/// <code>unavailable = true
/// AND (unavailable_until_utc IS NULL OR unavailable_until_utc &gt; now)
/// = true → SATILAMAZ</code>
/// </list>
/// </para>
/// </summary>
internal sealed class MenuCatalogRepository : IMenuCatalogRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Optional time-window price engine; when it is null, the prices computed in SQL are returned
    /// unchanged.
    /// </summary>
    private readonly TimedPriceEngine? _timed;

    /// <summary>
    /// The timed engine defaults to null, so callers that do not supply one get SQL-only pricing.
    /// </summary>
    public MenuCatalogRepository(IUnitOfWork uow, ITenantContext tenant, TimedPriceEngine? timed = null)
    {
        _uow = uow;
        _tenant = tenant;
        _timed = timed;
    }

    // ---- satış-anı aktarımı: tek ürün -----------------------

    public async Task<ProductSaleState?> GetProductSaleStateAsync(Guid productId, Guid branchId, DateTime atUtc,
        Guid? priceListId = null, CancellationToken ct = default)
    {
        // A branch override bo.price wins only when no price row was found or the row came from
        // the default list dl, so a price from an explicitly requested list beats the branch
        // price. The requested list counts only if it is active, not deleted and in this tenant;
        // otherwise COALESCE falls back to dl.id. Requested-list rows sort first, then the latest
        // valid_from_utc. If no price is found anywhere, Price is 0. Closed-in-branch and inactive
        // products are still returned as flags rather than filtered out. The bo and bpa aliases
        // come from BranchMenuSql.Joins.
        var sql = """

SELECT p.id AS ProductId, p.name AS ProductName, p.is_active AS IsActive, p.tax_id AS TaxId,
       CASE WHEN (bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id)) THEN bo.price ELSE COALESCE(pr.amount, 0) END AS Price,
       COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @AtUtc), false) AS IsUnavailable,
       CASE WHEN COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @AtUtc), false)
            THEN pa.unavailable_until_utc ELSE NULL END AS UnavailableUntilUtc,
       p.is_fixed_price AS IsFixedPrice,
       COALESCE(bpa.is_closed, false) AS IsClosedInBranch,
       (bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id)) AS HasBranchPrice
FROM products p
LEFT JOIN product_availability pa ON pa.tenant_id = p.tenant_id AND pa.branch_id = @BranchId
  AND pa.product_id = p.id AND pa.is_deleted = false
LEFT JOIN LATERAL (SELECT id FROM price_lists
  WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
LEFT JOIN LATERAL (
  SELECT pr.amount, pr.price_list_id FROM prices pr
  WHERE pr.product_id = p.id
    AND pr.price_list_id IN (COALESCE((SELECT pl2.id FROM price_lists pl2 WHERE pl2.id = @PriceListId AND pl2.is_active AND pl2.is_deleted = false AND pl2.tenant_id = @TenantId), dl.id), dl.id)
    AND pr.valid_from_utc <= @AtUtc AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @AtUtc)
    AND pr.is_deleted = false AND pr.tenant_id = @TenantId
  ORDER BY (pr.price_list_id = @PriceListId) DESC, pr.valid_from_utc DESC LIMIT 1
) pr ON true

""" + BranchMenuSql.Joins + """

WHERE p.id = @ProductId AND p.tenant_id = @TenantId AND p.is_deleted = false
  AND p.system_kind IS NULL -- V0105: sistem ürünü elle satılamaz
LIMIT 1;
""";
        // Returns null when the product is missing, deleted, in another tenant or has a
        // system_kind; LIMIT 1 keeps the result to at most one row.
        var state = await _uow.Connection.QuerySingleOrDefaultAsync<ProductSaleState>(
            new CommandDefinition(sql, new
            {
                ProductId = productId,
                BranchId = branchId,
                AtUtc = atUtc,
                TenantId = _tenant.TenantId,
                PriceListId = priceListId
            }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // The timed override is applied only to a product that was found, with the SQL-resolved
        // price as the base passed to Resolve.
        if (state is not null && _timed is not null)
        {
            // A null result from Resolve means no active window, so the SQL price is kept;
            // otherwise the record is copied with only Price replaced.
            var tr = (await _timed.LoadAsync(atUtc, ct).ConfigureAwait(false)).Resolve(productId, state.Price);
            if (tr is not null) state = state with { Price = tr.Price };
        }
        return state;
    }

    /// <summary>
    /// Translations and food info are added on top of the core snapshot list, so their values never
    /// affect prices or the menu hash.
    /// </summary>
    public async Task<IReadOnlyList<MenuProductSnapshot>> ListActiveMenuAsync(Guid branchId, DateTime atUtc,
        CancellationToken ct = default)
    {
        var products = await ListActiveMenuCoreAsync(branchId, atUtc, ct).ConfigureAwait(false);
        return await WithI18nAsync(products, ct).ConfigureAwait(false);
    }

    // Hash ve i18n katmanı çekirdeğin üstüne biner; böylece web-menu yanıtı ve menü-hash
    // aynı çekirdek sorguyu kullanır.
    private async Task<List<MenuProductSnapshot>> ListActiveMenuCoreAsync(Guid branchId, DateTime atUtc,
        CancellationToken ct)
    {
        // Unlike the single-product query, prices here come only from the default list, with the
        // same branch-override rule. The query yields one row per product, modifier group and
        // option; a product without groups still gives one row with null group columns. Inactive,
        // deleted, system and branch-closed products are dropped, but unavailable ones stay with
        // their IsUnavailable flag. For percent groups, PriceDelta holds the raw percentage until
        // the step below rewrites it.
        var sql = """

SELECT p.id AS ProductId, p.name AS ProductName, p.category_id AS CategoryId, c.name AS CategoryName,
       p.tax_id AS TaxId, COALESCE(t.rate, 0) AS TaxRate, CASE WHEN (bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id)) THEN bo.price ELSE COALESCE(pr.amount, 0) END AS Price,
       COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @AtUtc), false) AS IsUnavailable,
       CASE WHEN COALESCE(pa.is_unavailable AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @AtUtc), false)
            THEN pa.unavailable_until_utc ELSE NULL END AS UnavailableUntilUtc,
       mg.id AS GroupId, mg.name AS GroupName, mg.min_select AS MinSelect, mg.max_select AS MaxSelect,
       mg.is_portion AS IsPortion, mg.price_is_percent AS PriceIsPercent, mg.is_active AS GroupIsActive, mg.sort_order AS GroupSortOrder,

""" + "       mo.id AS OptionId, mo.name AS OptionName, " + BranchMenuSql.OptionDeltaExpr("@AtUtc") + " AS PriceDelta," + """

       mo.is_active AS OptionIsActive, mo.sort_order AS OptionSortOrder
FROM products p
LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id AND c.is_deleted = false
LEFT JOIN taxes t ON t.id = p.tax_id AND t.tenant_id = p.tenant_id AND t.is_deleted = false
LEFT JOIN product_availability pa ON pa.tenant_id = p.tenant_id AND pa.branch_id = @BranchId
  AND pa.product_id = p.id AND pa.is_deleted = false
LEFT JOIN LATERAL (SELECT id FROM price_lists
  WHERE is_default = true AND is_active = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1) dl ON true
LEFT JOIN LATERAL (
  SELECT pr.amount, pr.price_list_id FROM prices pr
  WHERE pr.product_id = p.id AND pr.price_list_id = dl.id
    AND pr.valid_from_utc <= @AtUtc AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @AtUtc)
    AND pr.is_deleted = false AND pr.tenant_id = @TenantId
  ORDER BY pr.valid_from_utc DESC LIMIT 1
) pr ON true
""" + BranchMenuSql.Joins + """

LEFT JOIN product_modifier_groups pmg ON pmg.product_id = p.id AND pmg.tenant_id = p.tenant_id AND pmg.is_deleted = false
LEFT JOIN modifier_groups mg ON mg.id = pmg.group_id AND mg.tenant_id = p.tenant_id AND mg.is_deleted = false
LEFT JOIN modifier_options mo ON mo.group_id = mg.id AND mo.tenant_id = p.tenant_id AND mo.is_deleted = false
WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND p.is_active = true AND p.system_kind IS NULL AND NOT COALESCE(bpa.is_closed, false)
ORDER BY p.id, mg.sort_order NULLS FIRST, mg.id NULLS FIRST, mo.sort_order NULLS FIRST, mo.id NULLS FIRST;
""";

        // AsList materialises the rows once, because they are walked twice: once for the
        // percent-group set and once for grouping.
        var rows = (await _uow.Connection.QueryAsync<MenuCatalogRow>(
            new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, BranchId = branchId, AtUtc = atUtc },
                _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // Yüzde fiyatlı modifier grupları.
        var percentGroups = rows.Where(r => r.GroupId.HasValue && r.PriceIsPercent)
            .Select(r => r.GroupId!.Value).ToHashSet();

        // Rows arrive ordered by product id, and each group becomes one snapshot via BuildProduct.
        var products = rows.GroupBy(r => r.ProductId).Select(BuildProduct).ToList();

        // Zaman-penceresi ezme: aktif pencere varsa ürün fiyatı ezilir.
        if (_timed is not null)
        {
            // The timed snapshot is loaded once for the whole list instead of once per product.
            var snap = await _timed.LoadAsync(atUtc, ct).ConfigureAwait(false);
            // Without rules, the per-product Resolve loop is skipped entirely.
            if (snap.HasRules)
            {
                for (var i = 0; i < products.Count; i++)
                {
                    var tr = snap.Resolve(products[i].Id, products[i].Price);
                    if (tr is not null) products[i] = products[i] with { Price = tr.Price };
                }
            }
        }

        // % seçenekler: delta ürünün nihai (branch+saat çözülmüş) fiyatından.
        if (percentGroups.Count > 0)
        {
            // This runs after the timed override, so percentages apply to the final price.
            // Example: a price of 33.30 with a 5 percent option gives 1.665, which rounds away
            // from zero to 1.67.
            for (var i = 0; i < products.Count; i++)
            {
                var p = products[i];
                // Products with no percent group are left as they are instead of being rebuilt.
                if (!p.ModifierGroups.Any(g => percentGroups.Contains(g.Id))) continue;
                // Percent-ness is looked up by group id, because the snapshot group does not carry
                // the PriceIsPercent flag.
                var groups = p.ModifierGroups.Select(g => percentGroups.Contains(g.Id)
                    ? g with
                    {
                        Options = g.Options.Select(o => o with
                        {
                            PriceDelta = Math.Round(p.Price * o.PriceDelta / 100m, 2, MidpointRounding.AwayFromZero)
                        }).ToList()
                    }
                    : (MenuModifierGroupSnapshot)g).ToList();
                products[i] = p with { ModifierGroups = groups };
            }
        }

        return products;
    }

    // Çeviri katmanı: tenant'ın dil ayarı + lokalize katalog metinleri, ayrıca besin-alerjen bilgisi.
    // Dil ayarı yoksa çeviri sorgusu çalıştırılmaz.
    private async Task<IReadOnlyList<MenuProductSnapshot>> WithI18nAsync(
        List<MenuProductSnapshot> products, CancellationToken ct)
    {
        // An empty menu returns at once and runs neither the language query nor the food query.
        if (products.Count == 0) return products;

        var tenantId = _tenant.TenantId;
        var conn = _uow.Connection;
        var txn = _uow.Transaction;
        // Yields null when the tenant has no language settings row.
        var cfg = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT languages FROM menu_language_settings WHERE tenant_id = @TenantId;",
                new { TenantId = tenantId }, txn, cancellationToken: ct))
            .ConfigureAwait(false);
        // The setting is a comma-separated list; for example "en, de,," becomes ["en", "de"], and
        // null or whitespace gives no languages.
        var extra = string.IsNullOrWhiteSpace(cfg)
            ? Array.Empty<string>()
            : cfg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Çeviri içerik sözlüğü; modifier grupları/seçenekleri de çevrilir.
        var texts = new Dictionary<(string Type, Guid Id), Dictionary<string, MenuText>>();
        // Returns null when an entity has no translations, and that null is written into the
        // snapshot as-is.
        IReadOnlyDictionary<string, MenuText>? Tr(string type, Guid id) =>
            texts.TryGetValue((type, id), out var found) ? found : null;
        if (extra.Length > 0)
        {
            // The languages array is bound to ANY(@Langs), so only the configured languages are
            // loaded.
            var rows = await conn.QueryAsync<(string EntityType, Guid EntityId, string Language, string Name, string? Description)>(
                new CommandDefinition("""

SELECT entity_type AS EntityType, entity_id AS EntityId, language AS Language, name AS Name, description AS Description
FROM catalog_translations WHERE tenant_id = @TenantId AND is_deleted = false AND language = ANY(@Langs);
""", new { TenantId = tenantId, Langs = extra }, txn, cancellationToken: ct)).ConfigureAwait(false);
            // Translations are indexed by entity type and id, then by language with ordinal
            // comparison.
            foreach (var r in rows)
            {
                var key = (r.EntityType, r.EntityId);
                if (!texts.TryGetValue(key, out var byLang))
                    texts[key] = byLang = new Dictionary<string, MenuText>(StringComparer.Ordinal);
                // A later row for the same entity and language overwrites an earlier one, and a
                // blank description is stored as null.
                byLang[r.Language] = new MenuText(r.Name, string.IsNullOrWhiteSpace(r.Description) ? null : r.Description);
            }
        }

        // Besin-alerjen bilgisi — çeviri ayarından BAĞIMSIZ; ayrı sorgu.
        var food = new Dictionary<Guid, MenuFoodInfo>();
        {
            // Food info is loaded for all of the tenant's products, not just those on this menu;
            // lookups below are by product id.
            var rows = await conn.QueryAsync<(Guid ProductId, string? Contains, string? Traces, string? Tags)>(
                new CommandDefinition("""

SELECT product_id AS ProductId, contains AS Contains, traces AS Traces, tags AS Tags
FROM product_food_info WHERE tenant_id = @TenantId AND is_deleted = false;
""", new { TenantId = tenantId }, txn, cancellationToken: ct)).ConfigureAwait(false);
            foreach (var r in rows)
            {
                var f = new MenuFoodInfo(SplitList(r.Contains), SplitList(r.Traces), SplitList(r.Tags));
                // Entries with nothing in contains, traces or tags are not stored, so such
                // products keep Food as null.
                if (!f.IsEmpty) food[r.ProductId] = f;
            }
        }

        // With no translations and no food info, the core snapshots are returned without copying.
        if (texts.Count == 0 && food.Count == 0) return products;

        var result = new List<MenuProductSnapshot>(products.Count);
        foreach (var p in products)
        {
            // Every group and option is copied with its translation set, or null when none exists.
            var groups = p.ModifierGroups.Select(g => g with
            {
                Translations = Tr("modifier_group", g.Id),
                Options = g.Options.Select(o => o with { Translations = Tr("modifier_option", o.Id) }).ToList()
            }).ToList();
            result.Add(p with
            {
                ModifierGroups = groups,
                Translations = Tr("product", p.Id),
                CategoryTranslations = p.CategoryId is { } cid ? Tr("category", cid) : null,
                Food = food.TryGetValue(p.Id, out var fi) ? fi : null
            });
        }
        return result;
    }

    /// <summary>
    /// Built from the core list without the i18n layer, so renames and translation edits do not
    /// change the hash. Names, category, sort orders and the active flags of groups and options are
    /// also not part of the input.
    /// </summary>
    public async Task<string> GetMenuHashAsync(Guid branchId, DateTime atUtc, CancellationToken ct = default)
    {
        // Satılabilir menünün hash'i: veri değişmedikçe hash sabittir.
        // Canonical string: ürün id, fiyat (0.####), vergi, müsaitlik+until,
        // her modifier grup (id, min, max) + (opt id, delta). Sıralama: ürün id ASC,
        // grup id ASC, opt id ASC (deterministik).
        var items = (await ListActiveMenuCoreAsync(branchId, atUtc, ct).ConfigureAwait(false))
            .OrderBy(p => p.Id)
            .Select(p =>
            {
                // The "0.####" invariant format makes 12.50 and 12.5 produce the same text. An
                // unavailable product with no end time writes "forever", and an available one
                // writes an empty field.
                var productParts = new[]
                {
                    p.Id.ToString("N"),
                    p.Price.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                    p.TaxId?.ToString("N") ?? "null",
                    p.IsUnavailable ? "1" : "0",
                    p.IsUnavailable ? p.UnavailableUntilUtc?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "forever" : "",
                    string.Join(";", p.ModifierGroups.OrderBy(g => g.Id).Select(g =>
                        string.Join("/",
                            g.Id.ToString("N"),
                            g.MinSelect.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            g.MaxSelect.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            string.Join(",", g.Options.OrderBy(o => o.Id).Select(o =>
                                $"{o.Id:N}:{o.PriceDelta.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}")))))
                };
                // Fields are joined with "|", groups with ";", group fields with "/", and options
                // with "," as id:delta.
                return string.Join("|", productParts);
            });
        // Products are separated by newlines in id order, so the input does not depend on the SQL
        // row order.
        var hashInput = string.Join("\n", items);
        // SHA-256'nın ilk 16 hex karakteri (64-bit).
        var rawHash = SHA256.HashData(Encoding.UTF8.GetBytes(hashInput));
        // Convert.ToHexString gives uppercase hex, so the result is 16 uppercase hexadecimal
        // characters.
        return Convert.ToHexString(rawHash)[..16];
    }

    // Satırlardan okuma modeli kurulur (load-then-assemble).
    private static MenuProductSnapshot BuildProduct(IGrouping<Guid, MenuCatalogRow> group)
    {
        // Product-level columns repeat on every row of a product, so the first row supplies them.
        var first = group.First();
        // Rows without a GroupId add no group, so a product without modifiers gets an empty group
        // list.
        var modifierGroups = group.Where(x => x.GroupId.HasValue)
            .GroupBy(x => x.GroupId!.Value)
            .Select(g =>
            {
                var gr = g.First();
                // One option can appear on several rows, so options are grouped by id and take
                // their values from the first row; translations start as null.
                var options = g.Where(x => x.OptionId.HasValue)
                    .GroupBy(x => x.OptionId!.Value)
                    .Select(o => new MenuModifierOptionSnapshot(
                        o.Key, o.First().OptionName!, o.First().PriceDelta, o.First().OptionIsActive, o.First().OptionSortOrder, null))
                    .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                    .ToList();

                // Groups and options are sorted by sort order and then id in memory, matching the
                // SQL ORDER BY but independent of it.
                return new MenuModifierGroupSnapshot(g.Key, gr.GroupName!, gr.MinSelect, gr.MaxSelect,
                    gr.IsPortion, gr.GroupIsActive, gr.GroupSortOrder, options, null);
            })
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
            .ToList();

        // Translations, category translations and food info are set later, only through
        // WithI18nAsync with-expressions.
        return new MenuProductSnapshot(
            first.ProductId, first.ProductName, first.CategoryId, first.CategoryName,
            first.TaxId, first.TaxRate, first.Price, modifierGroups,
            first.IsUnavailable, first.UnavailableUntilUtc, null, null, null);
    }

    /// <summary>
    /// Splits a comma list with trimming and drops empty entries, so null or whitespace input gives
    /// an empty array.
    /// </summary>
    internal static IReadOnlyList<string> SplitList(string? v) =>
        string.IsNullOrWhiteSpace(v)
            ? Array.Empty<string>()
            : v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Tek sorgu projeksiyon satırı.
    private sealed class MenuCatalogRow
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public Guid? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public Guid? TaxId { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Price { get; set; }
        public bool IsUnavailable { get; set; }
        public DateTime? UnavailableUntilUtc { get; set; }
        /// <summary>
        /// Null on the row of a product without modifier groups; BuildProduct skips such rows when
        /// building groups.
        /// </summary>
        public Guid? GroupId { get; set; }
        public string? GroupName { get; set; }
        public int MinSelect { get; set; }
        public int MaxSelect { get; set; }
        public bool IsPortion { get; set; }
        /// <summary>
        /// Read only to build the percent-group set in ListActiveMenuCoreAsync.
        /// </summary>
        public bool PriceIsPercent { get; set; }
        public bool GroupIsActive { get; set; }
        public int GroupSortOrder { get; set; }
        /// <summary>
        /// Null when a group has no options, or when there is no group at all.
        /// </summary>
        public Guid? OptionId { get; set; }
        public string? OptionName { get; set; }
        /// <summary>
        /// For percent groups this is a percentage, and it becomes an amount only after the
        /// per-product conversion step.
        /// </summary>
        public decimal PriceDelta { get; set; }
        public bool OptionIsActive { get; set; }
        public int OptionSortOrder { get; set; }
    }
}
