/*
 * Reads reporting figures from PostgreSQL through Dapper. Each method builds one SQL text or
 * batch, binds the current tenant's id as @TenantId, and runs it on the unit of work's connection
 * and transaction. Shared fragments keep the methods in step: BranchFilter and the period helpers
 * choose between a UTC window [Start, End) and a shift scope from ShiftScopeSql, and the
 * combo-aware expressions move combo revenue and cost onto header lines. The class keeps no state
 * between calls beyond its two injected dependencies, so methods can run in any order. Single-row
 * aggregates are sometimes completed by follow-up queries, and the end-of-day report reads eleven
 * result sets from one batched command in a fixed order.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Karma raporlama okumaları. Her sorgu tenant_id filtreler. Rapor sorguları için tek yüzey bu sınıftır;
/// ham SQL handler'lara gömülmez.
/// </summary>
internal sealed class ReportingRepository : IReportingRepository
{
    /// <summary>
    /// Supplies the connection and the ambient transaction. Every query passes _uow.Transaction, so
    /// reads run inside whatever transaction the caller has open and see that transaction's own
    /// uncommitted writes.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    /// <summary>
    /// Shared branch predicate for queries that alias sales as s and bind a BranchId parameter. A
    /// null BranchId makes the left side of the OR true, so no branch restriction applies; a value
    /// keeps only that branch's sales. Because it is const, it can be spliced into const
    /// interpolated strings such as tableSql.
    /// </summary>
    private const string BranchFilter = "AND (@BranchId IS NULL OR s.branch_id = @BranchId)";

    // Kombo üye satırı KENDİ toplamına sahip değil (0); gelir/maliyeti başlıkta birikir.
    private const string ComboAwareName = "CASE WHEN si.combo_parent_id IS NOT NULL THEN si.product_name_snapshot || ' (kombo içinde)' ELSE si.product_name_snapshot END";

    /// <summary>
    /// Gross (tax-included) revenue per line. A combo member yields 0. A header yields the summed
    /// line_total of its non-deleted children, with COALESCE giving 0 when it has none. Any other
    /// line yields its own line_total. Example: a header whose children total 30 and 20 reports 50,
    /// and each child reports 0, so summing over all rows counts the combo exactly once. The
    /// header's own line_total is not used.
    /// </summary>
    private const string ComboAwareGross = """
        CASE WHEN si.combo_parent_id IS NOT NULL THEN 0
               WHEN si.is_combo_header THEN COALESCE((SELECT SUM(c.line_total) FROM sale_items c
                    WHERE c.combo_parent_id = si.id AND c.is_deleted = false AND c.tenant_id = @TenantId), 0)
               ELSE si.line_total END
        """;

    private const string ComboAwareNet = """
        CASE WHEN si.combo_parent_id IS NOT NULL THEN 0
               WHEN si.is_combo_header THEN COALESCE((SELECT SUM(c.line_total - c.tax_amount) FROM sale_items c
                    WHERE c.combo_parent_id = si.id AND c.is_deleted = false AND c.tenant_id = @TenantId), 0)
               ELSE si.line_total - si.tax_amount END
        """;

    /// <summary>
    /// Cost per line, using the product's last purchase price. For a header, each child's quantity
    /// is multiplied by its own product's price, and a missing price counts as 0. For a plain line
    /// the product must be joined as p, and a missing price or product yields NULL, which SUM then
    /// skips. Example: a header with children 2 × 4.00 and 1 × 6.00 costs 14.00.
    /// </summary>
    private const string ComboAwareCost = """
        CASE WHEN si.combo_parent_id IS NOT NULL THEN 0
               WHEN si.is_combo_header THEN COALESCE((SELECT SUM(c.quantity * COALESCE(cp.last_purchase_price, 0)) FROM sale_items c
                    LEFT JOIN products cp ON cp.id = c.product_id AND cp.tenant_id = @TenantId
                    WHERE c.combo_parent_id = si.id AND c.is_deleted = false AND c.tenant_id = @TenantId), 0)
               ELSE si.quantity * p.last_purchase_price END
        """;

    /// <summary>
    /// Stores the injected unit of work and tenant context as they are given; nothing is queried
    /// here.
    /// </summary>
    public ReportingRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    // Vardiya seçiliyse o vardiyanın kapsamı (ShiftScopeSql), değilse tarih penceresi.
    private static string SalePeriod(Guid? cashSessionId) => cashSessionId.HasValue
        ? ShiftScopeSql.Sale("@CashSessionId")
        : "s.created_at_utc >= @Start AND s.created_at_utc < @End";

    private static string PaymentPeriod(Guid? cashSessionId) => cashSessionId.HasValue
        ? ShiftScopeSql.Payment("@CashSessionId")
        : "p.received_at_utc >= @Start AND p.received_at_utc < @End";

    /// <summary>
    /// Refund-side period predicate for refunds aliased as r. It uses ShiftScopeSql.Refund for a
    /// shift, otherwise issued_at_utc within [Start, End).
    /// </summary>
    private static string RefundPeriod(Guid? cashSessionId) => cashSessionId.HasValue
        ? ShiftScopeSql.Refund("@CashSessionId")
        : "r.issued_at_utc >= @Start AND r.issued_at_utc < @End";

    /// <summary>
    /// Returns the same predicate text as RefundPeriod. It is embedded in the correlated refund
    /// subquery of GetCashierPerformanceAsync, where refunds are aliased r.
    /// </summary>
    private static string CashierRefundPeriod(Guid? cashSessionId) => cashSessionId.HasValue
        ? ShiftScopeSql.Refund("@CashSessionId")
        : "r.issued_at_utc >= @Start AND r.issued_at_utc < @End";

    /// <summary>
    /// Builds the totals for one cash session in two round trips: first the payment, refund and
    /// drawer-movement sums, then the per-currency foreign cash list attached to the same result.
    /// </summary>
    public async Task<ShiftAggregate> GetShiftAggregateAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Payments are inner-joined and limited to the ids from ShiftScopeSql.BoundPaymentIds, so
        // only payments bound to this session contribute. An aggregate without GROUP BY still
        // returns one row when nothing matches, and COALESCE turns the empty sums into 0, so
        // QuerySingleAsync finds a row. Example: Cash 100, Card 50, OnAccount 20, GiftCard 10
        // gives OtherAmount 10, GiftCardSpent 10 and TotalRevenue 180. Out movements are split by
        // category, falling back to 'Refund' when the reason starts with 'İade '. CashRefundAmount
        // and CashOutAmount therefore partition them, while CustomerCollectionCash and
        // GiftCardLoadCash are subsets of CashInAmount.
        var sql = $"""
            SELECT
              {DrawerAdjustmentSql.CashTips("@SessionId")} AS CashTipAmount,
              {DrawerAdjustmentSql.CardTips("@SessionId")} AS CardTipAmount,
              {DrawerAdjustmentSql.ForeignApplied("@SessionId")} AS ForeignCashApplied,
              {DrawerAdjustmentSql.ForeignTendered("@SessionId")} AS ForeignCashTendered,
              COUNT(DISTINCT s.id) FILTER (WHERE s.status IN ('Paid', 'Refunded'))      AS SalesCount,
              COALESCE((SELECT COUNT(*) FROM refunds r
                        WHERE r.cash_session_id = @SessionId
                          AND r.is_deleted = false
                          AND r.tenant_id = @TenantId), 0)                               AS RefundCount,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'Cash'), 0)               AS CashAmount,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'Card'), 0)               AS CardAmount,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'OnAccount'), 0)          AS CreditAmount,
              -- Voucher ve kullanıcı tanımlı tipler kasaya nakit olarak girmez; Z raporunda yalnız Diğer'de görünür.
              COALESCE(SUM(p.amount) FILTER (WHERE p.method NOT IN ('Cash', 'Card', 'OnAccount')), 0) AS OtherAmount,
              COALESCE((SELECT SUM(r.grand_total) FROM refunds r
                        WHERE r.cash_session_id = @SessionId AND r.is_deleted = false
                          AND r.tenant_id = @TenantId), 0)  AS RefundAmount,
              COALESCE((SELECT SUM(cm.amount)
                        FROM cash_movements cm
                        WHERE cm.cash_session_id = @SessionId
                          AND cm.type = 'Out'
                          AND COALESCE(cm.category, CASE WHEN cm.reason LIKE 'İade %' THEN 'Refund' ELSE 'Other' END) = 'Refund'
                          AND cm.is_deleted = false
                          AND cm.tenant_id = @TenantId), 0) AS CashRefundAmount,
              COALESCE((SELECT SUM(cm.amount)
                        FROM cash_movements cm
                        WHERE cm.cash_session_id = @SessionId AND cm.type = 'In'
                          AND cm.is_deleted = false AND cm.tenant_id = @TenantId), 0) AS CashInAmount,
              COALESCE((SELECT SUM(cm.amount)
                        FROM cash_movements cm
                        WHERE cm.cash_session_id = @SessionId AND cm.type = 'Out'
                          AND COALESCE(cm.category, CASE WHEN cm.reason LIKE 'İade %' THEN 'Refund' ELSE 'Other' END) <> 'Refund'
                          AND cm.is_deleted = false AND cm.tenant_id = @TenantId), 0) AS CashOutAmount,
              COALESCE((SELECT SUM(cm.amount)
                        FROM cash_movements cm
                        WHERE cm.cash_session_id = @SessionId AND cm.type = 'In'
                          AND cm.category = 'CustomerCollection'
                          AND cm.is_deleted = false AND cm.tenant_id = @TenantId), 0) AS CustomerCollectionCash,
              COALESCE((SELECT SUM(cp.amount)
                        FROM customer_payments cp
                        WHERE cp.cash_session_id = @SessionId AND cp.source = 'Manual' AND cp.method = 'Card'
                          AND cp.is_deleted = false AND cp.tenant_id = @TenantId), 0) AS CustomerCollectionCard,
              COALESCE((SELECT SUM(cm.amount)
                        FROM cash_movements cm
                        WHERE cm.cash_session_id = @SessionId AND cm.type = 'In'
                          AND cm.category = 'GiftCardLoad'
                          AND cm.is_deleted = false AND cm.tenant_id = @TenantId), 0) AS GiftCardLoadCash,
              COALESCE((SELECT SUM(l.amount)
                        FROM gift_card_ledger l
                        WHERE l.cash_session_id = @SessionId AND l.entry_type = 'Load' AND l.load_method = 'Card'
                          AND l.is_deleted = false AND l.tenant_id = @TenantId), 0) AS GiftCardLoadCard,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'GiftCard'), 0)           AS GiftCardSpent,
              COALESCE(SUM(p.amount), 0)                                                AS TotalRevenue
            FROM sales s
            JOIN payments p ON p.sale_id = s.id
              AND p.is_deleted = false
              AND p.tenant_id = @TenantId
              AND p.id IN {ShiftScopeSql.BoundPaymentIds("@SessionId")}
            WHERE s.is_deleted = false
              AND s.tenant_id = @TenantId;
            """;

        // QuerySingleAsync maps the aliased columns onto ShiftAggregate by name. Renaming an alias
        // leaves the matching property at its default value.
        var aggregate = await _uow.Connection.QuerySingleAsync<ShiftAggregate>(
            new CommandDefinition(sql, new { SessionId = sessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Yabancı para: bu vardiyaya bağlı ödemelerde para birimi başına alınan tutar, satışa uygulanan TL
        // ve alınan dövizin TL karşılığı.
        const string foreignSql = """
            SELECT foreign_currency AS Currency, SUM(foreign_amount) AS Amount, SUM(amount) AS AppliedTry, SUM(foreign_equivalent) AS TenderedTry
            FROM payments
            WHERE cash_session_id = @SessionId AND foreign_currency IS NOT NULL AND is_deleted = false AND tenant_id = @TenantId
            GROUP BY foreign_currency
            ORDER BY foreign_currency;
            """;
        // The foreign cash rows are filtered on payments.cash_session_id directly rather than
        // through BoundPaymentIds. They are grouped and ordered by currency code, and a session
        // without foreign payments yields an empty sequence.
        var fc = await _uow.Connection.QueryAsync<ForeignCashRow>(
            new CommandDefinition(foreignSql, new { SessionId = sessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The first query has no column for the list, so it is set here. AsList turns the Dapper
        // result into a List, and an empty result becomes an empty list.
        aggregate.ForeignCash = fc.AsList();

        return aggregate;
    }

    /// <summary>
    /// Produces the daily dashboard summary from three independent queries: windowed or
    /// shift-scoped sales revenue, a current snapshot of open tables, and tenant-wide open credit.
    /// Their results are merged into one DailyAggregate.
    /// </summary>
    public async Task<DailyAggregate> GetDailyAggregateAsync(DateTime dayStartUtc, DateTime dayEndUtc,
                                                              Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Payments are LEFT JOINed, so a paid sale with no payment rows still counts in SalesCount
        // and adds 0. COUNT(DISTINCT s.id) is needed because the join yields one row per payment.
        // Refunded sales are included with the payments they received, so TotalRevenue is gross of
        // refunds.
        var summarySql = $"""
            SELECT
              COALESCE(SUM(p.amount), 0)                                       AS TotalRevenue,
              COUNT(DISTINCT s.id)                                             AS SalesCount,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'Cash'), 0)      AS CashSplit,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'Card'), 0)      AS CardSplit,
              COALESCE(SUM(p.amount) FILTER (WHERE p.method = 'OnAccount'), 0) AS CreditSplit
            FROM sales s
            LEFT JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
            WHERE {SalePeriod(cashSessionId)}
              AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
              AND s.tenant_id = @TenantId
              {BranchFilter};
            """;

        // DateTime.SpecifyKind relabels the inputs as UTC without converting them. A value of
        // 10:00 with any Kind is sent as 10:00 UTC, so callers must pass real UTC instants.
        var aggregate = await _uow.Connection.QuerySingleAsync<DailyAggregate>(
            new CommandDefinition(summarySql, new { Start = DateTime.SpecifyKind(dayStartUtc, DateTimeKind.Utc), End = DateTime.SpecifyKind(dayEndUtc, DateTimeKind.Utc), BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // This is a live snapshot: open sales on a table, with no time window or shift scope, so
        // the counts reflect the moment of the call. It can be a const interpolated string only
        // because BranchFilter is a const.
        const string tableSql = $"""
            SELECT COUNT(*) AS OpenTableCount, COALESCE(SUM(grand_total), 0) AS PendingTableRevenue
            FROM sales s
            WHERE s.status = 'Open' AND s.table_id IS NOT NULL AND s.is_deleted = false
              AND s.tenant_id = @TenantId
              {BranchFilter};
            """;

        // Dapper fills the value tuple by column position, so OpenTableCount must stay first and
        // PendingTableRevenue second in the SELECT.
        var (openTableCount, pendingTableRevenue) = await _uow.Connection.QuerySingleAsync<(int, decimal)>(
            new CommandDefinition(tableSql, new { BranchId = branchId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        aggregate.OpenTableCount = openTableCount;
        aggregate.PendingTableRevenue = pendingTableRevenue;

        // Credit exposure across the whole tenant: it ignores the branch, the window and the
        // shift. Only customers with a positive balance are summed and counted, and the sums fall
        // back to 0 and a count of 0 when there are none.
        const string creditSql = """
            SELECT COALESCE(SUM(balance), 0) AS CreditOutstanding,
                   COUNT(*) FILTER (WHERE balance > 0) AS CreditCustomerCount
            FROM customers
            WHERE balance > 0 AND is_deleted = false
              AND tenant_id = @TenantId;
            """;

        // Positional tuple mapping again: the decimal sum comes first, then the count.
        var (outstanding, customerCount) = await _uow.Connection.QuerySingleAsync<(decimal, int)>(
            new CommandDefinition(creditSql, new { TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        aggregate.CreditOutstanding = outstanding;
        aggregate.CreditCustomerCount = customerCount;

        return aggregate;
    }

    public async Task<IReadOnlyList<HourBucket>> GetHourlyAggregateAsync(DateTime dayStartUtc, DateTime dayEndUtc,
                                                                          string ianaTz, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // The double AT TIME ZONE reads created_at_utc as UTC and shifts it into the given zone
        // before the hour is taken. Example: a sale at 21:30 UTC in a zone three hours ahead lands
        // in bucket 0. Only hours that have sales produce rows, so empty hours are absent rather
        // than zero. Revenue is the sum of payments, and COUNT DISTINCT undoes the fan-out from
        // the payment join.
        var sql = $"""
            SELECT EXTRACT(HOUR FROM (s.created_at_utc AT TIME ZONE 'UTC') AT TIME ZONE @Tz)::int AS Hour,
                   COALESCE(SUM(p.amount), 0)               AS Revenue,
                   COUNT(DISTINCT s.id)                     AS Sales
            FROM sales s
            LEFT JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
            WHERE {SalePeriod(cashSessionId)}
              AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
              AND s.tenant_id = @TenantId
              {BranchFilter}
            GROUP BY 1 ORDER BY 1;
            """;

        // Start and End are passed as given here, without SpecifyKind, unlike the daily aggregate.
        var rows = await _uow.Connection.QueryAsync<HourBucket>(
            new CommandDefinition(sql, new { Tz = ianaTz, Start = dayStartUtc, End = dayEndUtc, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<TopProduct>> GetTopProductsAsync(DateTime dayStartUtc, DateTime dayEndUtc, int limit,
                                                                      Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Gelir (Revenue) KDV dahil brüt satır tutarıdır.
        // Sistem kalemleri (düzeltme/mutfak notu) vitrine çıkmaz (Shared.SystemProducts).
        var sql = $"""
            SELECT {ComboAwareName} AS Name,
                   SUM(si.quantity)          AS Quantity,
                   SUM({ComboAwareGross})    AS Revenue
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id
            WHERE {SalePeriod(cashSessionId)}
              AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
              AND s.tenant_id = @TenantId AND si.tenant_id = @TenantId
              {BranchFilter}
              AND {Pellenex.Shared.SystemProducts.NotSystemSql("si.product_id")}
            GROUP BY 1
            ORDER BY Revenue DESC
            LIMIT @Limit;
            """;

        // Rows are grouped by the display name alone (GROUP BY 1). Two products with the same name
        // snapshot merge into one row, and combo members stay apart from standalone sales thanks
        // to their suffix. Quantity sums member lines too, even though their revenue is 0.
        // Example: a combo sold twice that contains a cola shows the cola's row with quantity 2
        // and revenue 0.
        var rows = await _uow.Connection.QueryAsync<TopProduct>(
            new CommandDefinition(sql, new { Start = dayStartUtc, End = dayEndUtc, Limit = limit, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<ProductSalesRow>> GetProductSalesAsync(DateTime startUtc, DateTime endUtc, int limit,
                                                                            Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Ürün bazlı analiz: miktar + KDV'siz net gelir + birim maliyet + kar.
        // Sistem kalemleri filtrelenir (SystemProducts.NotSystemSql).
        var sql = $"""
            SELECT {ComboAwareName} AS Name,
                   SUM(si.quantity) AS Quantity,
                   SUM({ComboAwareNet}) AS NetRevenue,
                   MAX(p.last_purchase_price) AS UnitCost,
                   SUM({ComboAwareCost}) AS TotalCost,
                   SUM({ComboAwareNet}) - SUM({ComboAwareCost}) AS Profit
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id
            LEFT JOIN products p ON p.id = si.product_id AND p.is_deleted = false AND p.tenant_id = @TenantId
            WHERE {SalePeriod(cashSessionId)}
              AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
              AND s.tenant_id = @TenantId AND si.tenant_id = @TenantId
              {BranchFilter}
              AND {Pellenex.Shared.SystemProducts.NotSystemSql("si.product_id")}
            GROUP BY si.product_id, 1
            ORDER BY NetRevenue DESC
            LIMIT @Limit;
            """;

        // Grouping by product_id and the name keeps same-named products apart, and splits a
        // product's combo-member lines from its standalone lines. Products are joined only when
        // not deleted, so a deleted product gives a NULL UnitCost and NULL plain-line costs. If
        // every line in a group lacks a price, TotalCost and Profit come back NULL. Example: net
        // 42.00 against a cost of 14.00 gives Profit 28.00.
        var rows = await _uow.Connection.QueryAsync<ProductSalesRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, Limit = limit, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Market-basket pairs over paid sales. An optional productId restricts the first product of
    /// each pair, and minTogetherCount drops rare pairs before the limit is applied.
    /// </summary>
    public async Task<IReadOnlyList<ProductCorrelationRow>> GetProductCorrelationsAsync(
        DateTime startUtc, DateTime endUtc, int limit, int minTogetherCount,
        Guid? productId = null, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Sepet analizi: ödenmiş satışlarda ürün çiftinin kaç satışta birlikte geçtiği;
        // güven = birlikte / A'nın satış sayısı × 100.
        var sql = $"""
            WITH sale_products AS (
                SELECT DISTINCT s.id AS sale_id, si.product_id
                FROM sale_items si
                JOIN sales s ON s.id = si.sale_id
                WHERE {SalePeriod(cashSessionId)}
                  AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
                  AND si.product_id <> @MiscProduct
                  AND {Pellenex.Shared.SystemProducts.NotSystemSql("si.product_id")}
                  AND s.tenant_id = @TenantId AND si.tenant_id = @TenantId
                  {BranchFilter}
            ),
            totals AS (
                SELECT product_id, COUNT(*)::int AS sale_count
                FROM sale_products
                GROUP BY product_id
            ),
            pairs AS (
                SELECT a.product_id AS product_a_id, b.product_id AS product_b_id, COUNT(*)::int AS together_count
                FROM sale_products a
                JOIN sale_products b ON b.sale_id = a.sale_id AND b.product_id <> a.product_id
                WHERE (@ProductId::uuid IS NULL OR a.product_id = @ProductId::uuid)
                GROUP BY a.product_id, b.product_id
                HAVING COUNT(*) >= @MinTogether
            )
            SELECT pr.product_a_id AS ProductAId,
                   COALESCE(pa.name, '?') AS ProductA,
                   pr.product_b_id AS ProductBId,
                   COALESCE(pb.name, '?') AS ProductB,
                   pr.together_count AS TogetherCount,
                   ta.sale_count AS ProductASaleCount,
                   ROUND((pr.together_count::numeric * 100) / NULLIF(ta.sale_count, 0), 2) AS Confidence
            FROM pairs pr
            JOIN totals ta ON ta.product_id = pr.product_a_id
            LEFT JOIN products pa ON pa.id = pr.product_a_id AND pa.tenant_id = @TenantId
            LEFT JOIN products pb ON pb.id = pr.product_b_id AND pb.tenant_id = @TenantId
            ORDER BY pr.together_count DESC, Confidence DESC
            LIMIT @Limit;
            """;
        // The sale_products CTE is DISTINCT per (sale, product), so several lines of the same
        // product in one sale count once. The self-join produces ordered pairs, so without a
        // productId both (A, B) and (B, A) appear. Example: A appears in 40 sales and together
        // with B in 10, giving Confidence 25.00. NULLIF guards the division, '?' stands in for a
        // missing product name, and the ::uuid cast gives @ProductId a type when it is null.
        // MiscProduct is excluded explicitly.
        var rows = await _uow.Connection.QueryAsync<ProductCorrelationRow>(
            new CommandDefinition(sql,
                new { Start = startUtc, End = endUtc,
                      Limit = limit, MinTogether = minTogetherCount, ProductId = productId, BranchId = branchId,
                      CashSessionId = cashSessionId, TenantId = _tenant.TenantId, MiscProduct = WellKnownIds.MiscProduct },
                _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Category revenue and profit over paid sales. It uses the raw line values, not the
    /// combo-aware expressions, so each line counts with its own stored totals.
    /// </summary>
    public async Task<IReadOnlyList<CategorySalesRow>> GetCategorySalesAsync(DateTime startUtc, DateTime endUtc,
                                                                                  Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // Kategori gelir/kar: ürün net geliri + maliyeti kategoriye bağlanır. LEFT JOIN → kategorisiz
        // ürünler 'Kategorisiz' altında toplanır.
        var sql = $"""
            SELECT COALESCE(c.name, 'Kategorisiz') AS Name,
                   COUNT(DISTINCT s.id) AS SalesCount,
                   SUM(si.quantity) AS Quantity,
                   SUM(si.line_total - si.tax_amount) AS NetRevenue,
                   CASE WHEN COUNT(*) FILTER (WHERE p.last_purchase_price IS NULL) > 0
                        THEN NULL
                        ELSE SUM(si.quantity * p.last_purchase_price)
                   END AS TotalCost,
                   CASE WHEN COUNT(*) FILTER (WHERE p.last_purchase_price IS NULL) > 0
                        THEN NULL
                        ELSE SUM(si.line_total - si.tax_amount) - SUM(si.quantity * p.last_purchase_price)
                   END AS Profit
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id
            LEFT JOIN products p ON p.id = si.product_id AND p.is_deleted = false AND p.tenant_id = @TenantId
            LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = @TenantId
            WHERE {SalePeriod(cashSessionId)}
              AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
              AND s.tenant_id = @TenantId AND si.tenant_id = @TenantId
              {BranchFilter}
              AND {Pellenex.Shared.SystemProducts.NotSystemSql("si.product_id")}
            GROUP BY COALESCE(c.name, 'Kategorisiz')
            ORDER BY NetRevenue DESC;
            """;

        // The cost and profit columns are all-or-nothing per category. If even one line has no
        // purchase price, including lines whose product was deleted or not found, both come back
        // NULL. Example: three lines, one without a price, give NULL TotalCost and NULL Profit,
        // while NetRevenue still sums all three. Categories are grouped by name, so two categories
        // with the same name merge.
        var rows = await _uow.Connection.QueryAsync<CategorySalesRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Stock movement listing for a window, newest first, returning 500 rows unless the caller sets
    /// another limit.
    /// </summary>
    public async Task<IReadOnlyList<StockMovementReportRow>> GetStockMovementsAsync(DateTime startUtc, DateTime endUtc,
                                                                                        Guid? productId = null, Guid? branchId = null, int limit = 500, CancellationToken ct = default)
    {
        // Stok hareket raporu: penceredeki son `limit` hareket (zaman azalan).
        string productFilter = productId.HasValue ? "AND sm.product_id = @ProductId" : "";
        // The product condition is spliced in only when a productId is given; ProductId is still
        // bound as null otherwise. The branch test is written inline against sm because
        // BranchFilter refers to the alias s. The inner join to products drops movements of
        // deleted products.
        var sql = $"""
            SELECT sm.occurred_at_utc AS OccurredAtUtc,
                   p.name AS ProductName,
                   sm.type AS Type,
                   sm.quantity AS Quantity,
                   sm.unit_cost AS UnitCost,
                   sm.ref_document_type AS RefDocumentType
            FROM stock_movements sm
            JOIN products p ON p.id = sm.product_id
            WHERE sm.occurred_at_utc >= @Start AND sm.occurred_at_utc < @End
              AND sm.is_deleted = false
              AND p.is_deleted = false
              {productFilter}
              AND (@BranchId IS NULL OR sm.branch_id = @BranchId)
              AND sm.tenant_id = @TenantId AND p.tenant_id = @TenantId
            ORDER BY sm.occurred_at_utc DESC
            LIMIT @Limit;
            """;

        // SpecifyKind relabels the bounds as UTC before binding them, as in the daily aggregate.
        var rows = await _uow.Connection.QueryAsync<StockMovementReportRow>(
            new CommandDefinition(sql, new { Start = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), End = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), ProductId = productId, BranchId = branchId, Limit = limit, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Sends one batched command of eleven statements and reads their result sets in exactly the
    /// order the statements appear. Adding, removing or reordering a statement means changing the
    /// matching read below, or the data maps onto the wrong types.
    /// </summary>
    public async Task<EndOfDayData> GetEndOfDayAsync(DateTime startUtc, DateTime endUtc, Guid? branchId, Guid? terminalId, CancellationToken ct = default)
    {
        // Tek grid'de sırayla: pencerede bitmiş (ya da pencerede ödeme almış) satışlar, iadeler, KDV dökümü,
        // pencereye değen vardiyaların kasa sayımı, aktif terminaller, ilk vardiyaların açılış nakdi,
        // kasa giriş/çıkışları, veresiye tahsilatları, bahşişler, döviz nakit ve hediye kartı toplamları.
        var sql = $"""
            WITH win_sales AS (
              -- Satışın kasası: ödemeyi alan vardiya (son ödeme; Z raporu/kasa sayımıyla aynı bağ), yoksa satışın vardiyası.
              -- Restoran adisyonu açıldığı kasada değil ödendiği kasada sayılır.
              SELECT s.* FROM sales s
              LEFT JOIN LATERAL (
                SELECT p.cash_session_id FROM payments p
                WHERE p.sale_id = s.id AND p.tenant_id = @TenantId AND p.is_deleted = false AND p.cash_session_id IS NOT NULL
                ORDER BY p.received_at_utc DESC LIMIT 1
              ) lp ON true
              LEFT JOIN cash_sessions cs ON cs.id = COALESCE(lp.cash_session_id, s.cash_session_id) AND cs.tenant_id = @TenantId
              WHERE s.tenant_id = @TenantId AND s.is_deleted = false
                AND s.status IN ('Paid','Refunded')
                AND COALESCE(s.closed_at_utc, s.opened_at_utc) >= @Start AND COALESCE(s.closed_at_utc, s.opened_at_utc) < @End
                AND (@BranchId::uuid IS NULL OR s.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ), win_refunds AS (
              SELECT r.*, os.number AS original_number FROM refunds r
              JOIN sales os ON os.id = r.original_sale_id AND os.tenant_id = @TenantId
              LEFT JOIN cash_sessions cs ON cs.id = r.cash_session_id AND cs.tenant_id = @TenantId
              WHERE r.tenant_id = @TenantId AND r.is_deleted = false
                AND r.issued_at_utc >= @Start AND r.issued_at_utc < @End
                AND (@BranchId::uuid IS NULL OR os.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ),
            win_pay AS (
              SELECT p.sale_id, MAX(p.received_at_utc) AS last_at,
                     SUM(CASE WHEN p.method = 'Cash' THEN p.amount ELSE 0 END) AS cash,
                     SUM(CASE WHEN p.method = 'Card' THEN p.amount ELSE 0 END) AS card,
                     SUM(CASE WHEN p.method = 'OnAccount' THEN p.amount ELSE 0 END) AS on_account,
                     SUM(CASE WHEN p.method NOT IN ('Cash','Card','OnAccount') THEN p.amount ELSE 0 END) AS other,
                     string_agg(DISTINCT CASE WHEN p.method NOT IN ('Cash','Card','OnAccount')
                                              THEN COALESCE(pm.name, 'Diğer') END, '+') AS other_names
              FROM payments p
              JOIN sales ps ON ps.id = p.sale_id AND ps.tenant_id = @TenantId AND ps.is_deleted = false
                AND ps.status IN ('Open','Paid','Refunded')
              LEFT JOIN payment_methods pm ON pm.id = p.payment_method_id AND pm.tenant_id = @TenantId
              LEFT JOIN cash_sessions pcs ON pcs.id = COALESCE(p.cash_session_id, ps.cash_session_id) AND pcs.tenant_id = @TenantId
              WHERE p.tenant_id = @TenantId AND p.is_deleted = false
                AND p.received_at_utc >= @Start AND p.received_at_utc < @End
                AND (@BranchId::uuid IS NULL OR ps.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR pcs.terminal_id = @TerminalId)
              GROUP BY p.sale_id
            )
            SELECT s.id AS Id,
                   CASE WHEN ws.id IS NULL THEN wp.last_at ELSE COALESCE(s.closed_at_utc, s.opened_at_utc) END AS AtUtc,
                   s.number AS Number,
                   COALESCE(u.full_name, 'Bilinmeyen') AS CashierName,
                   COALESCE(t.name, CASE WHEN s.order_no IS NOT NULL THEN 'Sipariş ' || s.order_no END) AS Place,
                   COALESCE(wp.cash, 0) AS Cash, COALESCE(wp.card, 0) AS Card,
                   COALESCE(wp.on_account, 0) AS OnAccount, COALESCE(wp.other, 0) AS Other, wp.other_names AS OtherNames,
                   (ws.id IS NULL) AS IsPartial
            -- Perf: pencere kimliklerinden başlanır; eski hali tüm satış geçmişini tarayıp pencereyle eşleştiriyordu.
            FROM (SELECT id FROM win_sales UNION SELECT sale_id FROM win_pay) w_ids
            JOIN sales s ON s.id = w_ids.id
            LEFT JOIN win_sales ws ON ws.id = s.id
            LEFT JOIN win_pay wp ON wp.sale_id = s.id
            LEFT JOIN users u ON u.id = s.cashier_id AND u.tenant_id = @TenantId
            LEFT JOIN tables t ON t.id = s.table_id AND t.tenant_id = @TenantId
            WHERE s.tenant_id = @TenantId AND (ws.id IS NOT NULL OR wp.sale_id IS NOT NULL)
            ORDER BY 2;

            WITH win_sales AS (
              -- Satışın kasası: ödemeyi alan vardiya (son ödeme; Z raporu/kasa sayımıyla aynı bağ), yoksa satışın vardiyası.
              -- Restoran adisyonu açıldığı kasada değil ödendiği kasada sayılır.
              SELECT s.* FROM sales s
              LEFT JOIN LATERAL (
                SELECT p.cash_session_id FROM payments p
                WHERE p.sale_id = s.id AND p.tenant_id = @TenantId AND p.is_deleted = false AND p.cash_session_id IS NOT NULL
                ORDER BY p.received_at_utc DESC LIMIT 1
              ) lp ON true
              LEFT JOIN cash_sessions cs ON cs.id = COALESCE(lp.cash_session_id, s.cash_session_id) AND cs.tenant_id = @TenantId
              WHERE s.tenant_id = @TenantId AND s.is_deleted = false
                AND s.status IN ('Paid','Refunded')
                AND COALESCE(s.closed_at_utc, s.opened_at_utc) >= @Start AND COALESCE(s.closed_at_utc, s.opened_at_utc) < @End
                AND (@BranchId::uuid IS NULL OR s.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ), win_refunds AS (
              SELECT r.*, os.number AS original_number FROM refunds r
              JOIN sales os ON os.id = r.original_sale_id AND os.tenant_id = @TenantId
              LEFT JOIN cash_sessions cs ON cs.id = r.cash_session_id AND cs.tenant_id = @TenantId
              WHERE r.tenant_id = @TenantId AND r.is_deleted = false
                AND r.issued_at_utc >= @Start AND r.issued_at_utc < @End
                AND (@BranchId::uuid IS NULL OR os.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            )
            SELECT r.issued_at_utc AS AtUtc, r.number AS Number, COALESCE(u.full_name, 'Bilinmeyen') AS CashierName,
                   r.original_number AS OriginalNumber, r.original_sale_id AS OriginalSaleId, r.reason AS Reason, r.grand_total AS Amount, r.refund_method AS RefundMethod,
                   COALESCE((SELECT SUM(cm.amount) FROM cash_movements cm
                             WHERE cm.tenant_id = @TenantId AND cm.is_deleted = false AND cm.type = 'Out'
                               AND cm.reason = 'İade ' || r.number), 0) AS CashAmount,
                   COALESCE((SELECT SUM(cp.amount) FROM customer_payments cp
                             WHERE cp.tenant_id = @TenantId AND cp.is_deleted = false AND cp.ref_refund_id = r.id), 0) AS AccountAmount
            FROM win_refunds r
            LEFT JOIN users u ON u.id = r.cashier_id AND u.tenant_id = @TenantId
            ORDER BY 1;

            WITH win_sales AS (
              -- Satışın kasası: ödemeyi alan vardiya (son ödeme; Z raporu/kasa sayımıyla aynı bağ), yoksa satışın vardiyası.
              -- Restoran adisyonu açıldığı kasada değil ödendiği kasada sayılır.
              SELECT s.* FROM sales s
              LEFT JOIN LATERAL (
                SELECT p.cash_session_id FROM payments p
                WHERE p.sale_id = s.id AND p.tenant_id = @TenantId AND p.is_deleted = false AND p.cash_session_id IS NOT NULL
                ORDER BY p.received_at_utc DESC LIMIT 1
              ) lp ON true
              LEFT JOIN cash_sessions cs ON cs.id = COALESCE(lp.cash_session_id, s.cash_session_id) AND cs.tenant_id = @TenantId
              WHERE s.tenant_id = @TenantId AND s.is_deleted = false
                AND s.status IN ('Paid','Refunded')
                AND COALESCE(s.closed_at_utc, s.opened_at_utc) >= @Start AND COALESCE(s.closed_at_utc, s.opened_at_utc) < @End
                AND (@BranchId::uuid IS NULL OR s.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ), win_refunds AS (
              SELECT r.*, os.number AS original_number FROM refunds r
              JOIN sales os ON os.id = r.original_sale_id AND os.tenant_id = @TenantId
              LEFT JOIN cash_sessions cs ON cs.id = r.cash_session_id AND cs.tenant_id = @TenantId
              WHERE r.tenant_id = @TenantId AND r.is_deleted = false
                AND r.issued_at_utc >= @Start AND r.issued_at_utc < @End
                AND (@BranchId::uuid IS NULL OR os.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            )
            SELECT rate AS Rate, SUM(base) AS Base, SUM(tax) AS Tax FROM (
              SELECT si.tax_rate AS rate, si.line_total - si.tax_amount AS base, si.tax_amount AS tax
              FROM win_sales s JOIN sale_items si ON si.sale_id = s.id
              WHERE si.tenant_id = @TenantId AND si.is_deleted = false
              UNION ALL
              SELECT ri.tax_rate, -(ri.line_total - ri.tax_amount), -ri.tax_amount
              FROM win_refunds r JOIN refund_items ri ON ri.refund_id = r.id
              WHERE ri.tenant_id = @TenantId AND ri.is_deleted = false
            ) x GROUP BY rate ORDER BY rate;

            -- Kasa sayımı: pencereye değen vardiyalar (gün içinde açık olan; günlerce açık kalan vardiya da görünür).
            -- Beklenen nakit kapanışta yazılan değer; yoksa (açık / eski kayıt) Z raporu formülüyle canlı hesap:
            -- açılış + nakit tahsilat + kasa girişi − kasa çıkışı (iade dahil tüm PayOut).
            SELECT cs.id AS Id, cs.terminal_id AS TerminalId, COALESCE(t.name, t.code, '') AS TerminalName,
                   COALESCE(u.full_name, 'Bilinmeyen') AS CashierName,
                   cs.opened_at_utc AS OpenedAtUtc, cs.closed_at_utc AS ClosedAtUtc,
                   COALESCE(cs.expected_cash, cs.opening_cash + COALESCE(pc.amount, 0) + COALESCE(mv.amount, 0)
                            + {DrawerAdjustmentSql.Total("cs.id")}) AS ExpectedCash,
                   cs.closing_cash_counted AS CountedCash, cs.variance AS Variance, cs.auto_closed AS AutoClosed
            FROM cash_sessions cs
            LEFT JOIN terminals t ON t.id = cs.terminal_id AND t.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = cs.cashier_id AND u.tenant_id = @TenantId
            LEFT JOIN LATERAL (
              SELECT SUM(p.amount) AS amount FROM payments p
              JOIN sales s ON s.id = p.sale_id AND s.tenant_id = @TenantId AND s.is_deleted = false
              WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND p.method = 'Cash'
                AND p.id IN {ShiftScopeSql.BoundPaymentIds("cs.id")}
            ) pc ON true
            LEFT JOIN LATERAL (
              SELECT SUM(CASE WHEN cm.type = 'In' THEN cm.amount ELSE -cm.amount END) AS amount FROM cash_movements cm
              WHERE cm.cash_session_id = cs.id AND cm.tenant_id = @TenantId AND cm.is_deleted = false
                AND cm.type IN ('In', 'Out')
            ) mv ON true
            WHERE cs.tenant_id = @TenantId AND cs.is_deleted = false
              AND cs.opened_at_utc < @End AND (cs.closed_at_utc IS NULL OR cs.closed_at_utc > @Start)
              AND (@BranchId::uuid IS NULL OR cs.branch_id = @BranchId)
              AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ORDER BY cs.opened_at_utc;

            SELECT t.id AS Id, t.name AS Name FROM terminals t
            WHERE t.tenant_id = @TenantId AND t.is_deleted = false AND t.is_active = true
              AND (@BranchId::uuid IS NULL OR t.branch_id = @BranchId)
            ORDER BY t.name;

            -- Bilgi amaçlı: pencereye değen her kasanın ilk vardiyasının açılış nakdi (kasa sayımıyla aynı seçim kuralı).
            SELECT COALESCE(SUM(opening_cash), 0) FROM (
              SELECT DISTINCT ON (cs.terminal_id) cs.opening_cash
              FROM cash_sessions cs
              WHERE cs.tenant_id = @TenantId AND cs.is_deleted = false
                AND cs.opened_at_utc < @End AND (cs.closed_at_utc IS NULL OR cs.closed_at_utc > @Start)
                AND (@BranchId::uuid IS NULL OR cs.branch_id = @BranchId)
                AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
              ORDER BY cs.terminal_id, cs.opened_at_utc
            ) first_shift;

            SELECT COALESCE(SUM(cm.amount) FILTER (WHERE cm.type = 'In'), 0) AS CashInAmount,
                   COALESCE(SUM(cm.amount) FILTER (WHERE cm.type = 'Out'
                     AND COALESCE(cm.category, CASE WHEN cm.reason LIKE 'İade %' THEN 'Refund' ELSE 'Other' END) <> 'Refund'), 0) AS CashOutAmount,
                   COALESCE(SUM(cm.amount) FILTER (WHERE cm.type = 'In' AND cm.category = 'CustomerCollection'), 0) AS CustomerCollectionCash
            FROM cash_movements cm
            JOIN cash_sessions cs ON cs.id = cm.cash_session_id AND cs.tenant_id = @TenantId AND cs.is_deleted = false
            WHERE cm.tenant_id = @TenantId AND cm.is_deleted = false
              AND cm.occurred_at_utc >= @Start AND cm.occurred_at_utc < @End
              AND (@BranchId::uuid IS NULL OR cs.branch_id = @BranchId)
              AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId);

            -- Veresiye tahsilatları (yöntemli = 1.1.24+; yöntemsiz eski kayıtlar kasaya girmediği için dökümde yok).
            SELECT cp.paid_at_utc AS AtUtc, COALESCE(c.name, '') AS CustomerName, COALESCE(u.full_name, 'Bilinmeyen') AS CashierName,
                   cp.method AS Method, cp.amount AS Amount, cp.note AS Note
            FROM customer_payments cp
            LEFT JOIN customers c ON c.id = cp.customer_id AND c.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = cp.created_by AND u.tenant_id = @TenantId
            LEFT JOIN cash_sessions cs ON cs.id = cp.cash_session_id AND cs.tenant_id = @TenantId
            WHERE cp.tenant_id = @TenantId AND cp.is_deleted = false AND cp.source = 'Manual' AND cp.method IN ('Cash', 'Card')
              AND cp.paid_at_utc >= @Start AND cp.paid_at_utc < @End
              AND (@BranchId::uuid IS NULL OR cs.branch_id = @BranchId)
              AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            ORDER BY cp.paid_at_utc;

            -- V0119 bahşiş: pencerede alınan, bahşiş sahibine (garson, yoksa tahsil eden) göre. Ciro değildir.
            SELECT st.recipient_user_id AS UserId, COALESCE(u.full_name, 'Bilinmeyen') AS UserName,
                   COALESCE(SUM(st.amount) FILTER (WHERE st.method = 'Cash'), 0) AS Cash,
                   COALESCE(SUM(st.amount) FILTER (WHERE st.method = 'Card'), 0) AS Card,
                   COUNT(*)::int AS Count
            FROM sale_tips st
            JOIN cash_sessions cs ON cs.id = st.cash_session_id AND cs.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = st.recipient_user_id AND u.tenant_id = @TenantId
            WHERE st.tenant_id = @TenantId AND st.is_deleted = false
              AND st.received_at_utc >= @Start AND st.received_at_utc < @End
              AND (@BranchId::uuid IS NULL OR st.branch_id = @BranchId)
              AND (@TerminalId::uuid IS NULL OR cs.terminal_id = @TerminalId)
            GROUP BY st.recipient_user_id, u.full_name
            ORDER BY SUM(st.amount) DESC, 2;

            -- V0119 döviz nakit: pencerede alınan döviz (para birimi başına), satışa uygulanan TL ve alınan dövizin TL karşılığı.
            SELECT p.foreign_currency AS Currency, SUM(p.foreign_amount) AS Amount, SUM(p.amount) AS AppliedTry,
                   SUM(p.foreign_equivalent) AS TenderedTry
            FROM payments p
            JOIN sales ps ON ps.id = p.sale_id AND ps.tenant_id = @TenantId AND ps.is_deleted = false
            LEFT JOIN cash_sessions pcs ON pcs.id = p.cash_session_id AND pcs.tenant_id = @TenantId
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND p.foreign_currency IS NOT NULL
              AND p.received_at_utc >= @Start AND p.received_at_utc < @End
              AND (@BranchId::uuid IS NULL OR ps.branch_id = @BranchId)
              AND (@TerminalId::uuid IS NULL OR pcs.terminal_id = @TerminalId)
            GROUP BY p.foreign_currency
            ORDER BY p.foreign_currency;

            -- V0141 hediye kartı: pencerede nakit yükleme (kasa girişinin parçası), kartla yükleme ve kartla harcanan (ayrı satır).
            SELECT
              COALESCE((SELECT SUM(cm.amount) FROM cash_movements cm
                        JOIN cash_sessions gcs ON gcs.id = cm.cash_session_id AND gcs.tenant_id = @TenantId AND gcs.is_deleted = false
                        WHERE cm.tenant_id = @TenantId AND cm.is_deleted = false AND cm.type = 'In' AND cm.category = 'GiftCardLoad'
                          AND cm.occurred_at_utc >= @Start AND cm.occurred_at_utc < @End
                          AND (@BranchId::uuid IS NULL OR gcs.branch_id = @BranchId)
                          AND (@TerminalId::uuid IS NULL OR gcs.terminal_id = @TerminalId)), 0) AS GiftCardLoadCash,
              COALESCE((SELECT SUM(l.amount) FROM gift_card_ledger l
                        LEFT JOIN cash_sessions gcs ON gcs.id = l.cash_session_id AND gcs.tenant_id = @TenantId
                        WHERE l.tenant_id = @TenantId AND l.is_deleted = false AND l.entry_type = 'Load' AND l.load_method = 'Card'
                          AND l.created_at_utc >= @Start AND l.created_at_utc < @End
                          AND (@BranchId::uuid IS NULL OR l.branch_id = @BranchId)
                          AND (@TerminalId::uuid IS NULL OR gcs.terminal_id = @TerminalId)), 0) AS GiftCardLoadCard,
              COALESCE((SELECT SUM(p.amount) FROM payments p
                        JOIN sales gs ON gs.id = p.sale_id AND gs.tenant_id = @TenantId AND gs.is_deleted = false
                        LEFT JOIN cash_sessions gcs ON gcs.id = p.cash_session_id AND gcs.tenant_id = @TenantId
                        WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND p.method = 'GiftCard'
                          AND p.received_at_utc >= @Start AND p.received_at_utc < @End
                          AND (@BranchId::uuid IS NULL OR gs.branch_id = @BranchId)
                          AND (@TerminalId::uuid IS NULL OR gcs.terminal_id = @TerminalId)), 0) AS GiftCardSpent;
            """;

        // DynamicParameters with explicit DbType values give BranchId and TerminalId a type even
        // when they are null. The SQL also casts them with ::uuid, so the IS NULL tests work.
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("Start", DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), DbType.DateTime);
        p.Add("End", DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), DbType.DateTime);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("TerminalId", terminalId, DbType.Guid);

        // The WITH blocks are scoped to a single statement, which is why the first three
        // statements each redefine win_sales and win_refunds. Keep these copies identical, or the
        // sales list, refund list and tax table will describe different sets. In the sales
        // statement, a sale enters the list when it was closed in the window, or when only
        // payments landed in it (IsPartial, timed at the last payment). Payment amounts come only
        // from payments received inside the window. The terminal comes from the latest payment's
        // session, or otherwise from the sale's own session. In the tax statement, refund lines
        // are negated: a 20% rate with sales of base 100 and tax 20 and a refund of 30 and 6 gives
        // 70 and 14.
        using var grid = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Statements one to three: the sale rows, the refund rows and the tax rows. A refund's
        // CashAmount is matched to cash movements by the reason text 'İade ' followed by the
        // refund number, and AccountAmount by ref_refund_id.
        var sales = (await grid.ReadAsync<EndOfDaySaleRow>().ConfigureAwait(false)).AsList();
        var refunds = (await grid.ReadAsync<EndOfDayRefundRow>().ConfigureAwait(false)).AsList();
        var tax = (await grid.ReadAsync<EndOfDayTaxRow>().ConfigureAwait(false)).AsList();
        // Statement four covers sessions that overlap the window: opened before End, and still
        // open or closed after Start. When no expected cash was stored, it is computed as opening
        // + bound cash payments + In − Out + DrawerAdjustmentSql.Total. Example: 200 + 500 + 50 −
        // 80 = 670, before the adjustment.
        var shifts = (await grid.ReadAsync<EndOfDayShiftRow>().ConfigureAwait(false)).AsList();
        // Active terminals are filtered by branch only; the terminal filter is not applied to this
        // list.
        var terminals = (await grid.ReadAsync<EndOfDayTerminalRow>().ConfigureAwait(false)).AsList();
        // DISTINCT ON with ORDER BY terminal_id, opened_at_utc keeps each terminal's earliest
        // overlapping session, and their opening cash is summed into one scalar. COALESCE makes it
        // 0 when no session overlaps.
        decimal opening = await grid.ReadSingleAsync<decimal>().ConfigureAwait(false);
        // The movement totals are windowed by occurred_at_utc and mapped onto ShiftAggregate for
        // three of its columns only. Its other properties stay at their defaults and are not read.
        var movements = await grid.ReadSingleAsync<ShiftAggregate>().ConfigureAwait(false);
        // Manual customer collections paid in Cash or Card. When a branch or terminal filter is
        // set, collections without a session drop out, because the joined session columns are
        // NULL.
        var collections = (await grid.ReadAsync<EndOfDayCollectionRow>().ConfigureAwait(false)).AsList();
        // Tips are grouped per recipient and ordered by total, then by name. The inner join to
        // cash_sessions excludes tips that have no session.
        var tips = (await grid.ReadAsync<EndOfDayTipRow>().ConfigureAwait(false)).AsList();
        var foreign = (await grid.ReadAsync<ForeignCashRow>().ConfigureAwait(false)).AsList();
        // The last statement is a single row of three scalar subqueries, again mapped onto
        // ShiftAggregate for just those columns.
        var giftCards = await grid.ReadSingleAsync<ShiftAggregate>().ConfigureAwait(false);
        // The card total for customer collections is summed in memory from the collection rows,
        // while the cash total comes from the drawer movements. Example: collections of Cash 40,
        // Card 60 and Card 15 pass 75 as the card figure.
        return new EndOfDayData(sales, refunds, tax, shifts, terminals, opening,
            movements.CashInAmount, movements.CashOutAmount, movements.CustomerCollectionCash,
            collections.Where(c => c.Method == "Card").Sum(c => c.Amount),
            collections, tips, foreign,
            giftCards.GiftCardLoadCash, giftCards.GiftCardLoadCard, giftCards.GiftCardSpent);
    }

    /// <summary>
    /// Refund count and amount for a window across the whole tenant, with no branch or shift scope.
    /// </summary>
    public async Task<RefundSummary> GetRefundSummaryAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct = default)
    {
        // COUNT and COALESCE always yield one row, giving Count 0 and Amount 0 for an empty
        // window, so QuerySingleAsync does not fail.
        const string sql = """
            SELECT COUNT(*)                          AS Count,
                   COALESCE(SUM(grand_total), 0)     AS Amount
            FROM refunds
            WHERE issued_at_utc >= @Start AND issued_at_utc < @End AND is_deleted = false
              AND tenant_id = @TenantId;
            """;

        return await _uow.Connection.QuerySingleAsync<RefundSummary>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Dashboard refund totals, windowed or shift-scoped through RefundPeriod. The branch filter
    /// applies to the original sale's branch, so a refund follows the sale it reverses. The inner
    /// join also drops refunds whose original sale is deleted.
    /// </summary>
    public async Task<RefundSummary> GetDashboardRefundSummaryAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        var sql = $"""
            SELECT COUNT(*) AS Count,
                   COALESCE(SUM(r.grand_total), 0) AS Amount
            FROM refunds r
            JOIN sales s ON s.id = r.original_sale_id
            WHERE {RefundPeriod(cashSessionId)}
              AND r.is_deleted = false AND s.is_deleted = false
              AND (@BranchId IS NULL OR s.branch_id = @BranchId)
              AND r.tenant_id = @TenantId AND s.tenant_id = @TenantId;
            """;

        return await _uow.Connection.QuerySingleAsync<RefundSummary>(
            new CommandDefinition(sql, new { Start = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), End = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Daily revenue per business day in the given time zone over a UTC window, returning only days
    /// that have sales.
    /// </summary>
    public async Task<IReadOnlyList<DashboardDailyRevenueRow>> GetDashboardDailyRevenueAsync(
        DateTime startUtc, DateTime endUtc, string timezoneId, Guid? branchId = null, int businessDayStartMinutes = 0, CancellationToken ct = default)
    {
        // The local wall time is shifted back by the offset from PeriodResolver.ToOffsetMinutes
        // before it is cast to a date. Example: with an offset of 360, a sale at 02:00 local on
        // the 2nd becomes 20:00 on the 1st and counts toward the 1st. Revenue is the sum of
        // payments on Paid and Refunded sales, so refunds are not deducted.
        const string sql = """
            SELECT ((((s.created_at_utc AT TIME ZONE 'UTC') AT TIME ZONE @TimezoneId) - make_interval(mins => @OffsetMinutes))::date) AS Date,
                   COALESCE(SUM(p.amount), 0) AS Revenue
            FROM sales s
            LEFT JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
            WHERE s.created_at_utc >= @Start AND s.created_at_utc < @End
              AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
              AND (@BranchId IS NULL OR s.branch_id = @BranchId)
              AND s.tenant_id = @TenantId
            GROUP BY 1 ORDER BY 1;
            """;

        var rows = await _uow.Connection.QueryAsync<DashboardDailyRevenueRow>(
            new CommandDefinition(sql, new { Start = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), End = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), TimezoneId = timezoneId, OffsetMinutes = Pellenex.Application.Services.Reporting.PeriodResolver.ToOffsetMinutes(businessDayStartMinutes), BranchId = branchId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Up to 20 on-account purchase invoices with a due date. The window runs from 30 days before
    /// today through throughDate, so recently overdue invoices appear alongside upcoming ones.
    /// </summary>
    public async Task<IReadOnlyList<DashboardDuePaymentRow>> GetDashboardDuePaymentsAsync(DateOnly today, DateOnly throughDate, Guid? branchId = null, CancellationToken ct = default)
    {
        // The sup.balance > 0 test sits in WHERE, so an invoice appears only when its joined
        // supplier still has a positive balance. Ties on the due date are ordered by creation
        // time.
        const string sql = """
            SELECT COALESCE(sup.name, 'Bilinmeyen tedarikçi') AS SupplierName,
                   pi.invoice_no AS InvoiceNo,
                   pi.due_date AS DueDate,
                   pi.grand_total AS GrandTotal
            FROM purchase_invoices pi
            LEFT JOIN suppliers sup ON sup.id = pi.supplier_id AND sup.is_deleted = false AND sup.tenant_id = @TenantId
            WHERE pi.is_on_account = true AND pi.due_date IS NOT NULL
              AND pi.due_date >= @Floor AND pi.due_date <= @ThroughDate
              AND sup.balance > 0
              AND pi.is_deleted = false
              AND (@BranchId IS NULL OR pi.branch_id = @BranchId)
              AND pi.tenant_id = @TenantId
            ORDER BY pi.due_date, pi.created_at_utc
            LIMIT 20;
            """;

        var p = new DynamicParameters();
        // The 30-day lower bound. Example: if today is the 31st, invoices due from the 1st of the
        // same month onward are included.
        p.Add("Floor", today.AddDays(-30), DbType.Date);
        p.Add("ThroughDate", throughDate, DbType.Date);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);

        var rows = await _uow.Connection.QueryAsync<DashboardDuePaymentRow>(
            new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// The most recent Paid or Refunded sales with no time window. It shows each sale's stored
    /// grand_total, not its payments.
    /// </summary>
    public async Task<IReadOnlyList<DashboardRecentSaleRow>> GetDashboardRecentSalesAsync(int limit, Guid? branchId = null, CancellationToken ct = default)
    {
        const string sql = """
            SELECT s.number AS Number,
                   s.grand_total AS GrandTotal,
                   s.status AS Status,
                   s.created_at_utc AS CreatedAtUtc
            FROM sales s
            WHERE s.is_deleted = false
              AND s.status IN ('Paid', 'Refunded')
              AND (@BranchId IS NULL OR s.branch_id = @BranchId)
              AND s.tenant_id = @TenantId
            ORDER BY s.created_at_utc DESC
            LIMIT @Limit;
            """;

        var rows = await _uow.Connection.QueryAsync<DashboardRecentSaleRow>(
            new CommandDefinition(sql, new { BranchId = branchId, Limit = limit, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Per-rate tax table over paid sales: the base is line_total minus tax_amount. Example: a line
    /// of 120 with tax 20 adds 100 to the base and 20 to the tax. Refunded sales are excluded here,
    /// while the end-of-day tax table nets refunds instead.
    /// </summary>
    public async Task<IReadOnlyList<TaxRateRow>> GetTaxBreakdownAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        var sql = $"""
            SELECT si.tax_rate                                     AS Rate,
                   COALESCE(SUM(si.line_total - si.tax_amount), 0) AS Base,
                   COALESCE(SUM(si.tax_amount), 0)                 AS Tax
            FROM sale_items si
            JOIN sales s ON s.id = si.sale_id
            WHERE {SalePeriod(cashSessionId)}
              AND s.status = 'Paid' AND s.is_deleted = false AND si.is_deleted = false
              AND s.tenant_id = @TenantId AND si.tenant_id = @TenantId
              {BranchFilter}
            GROUP BY si.tax_rate
            ORDER BY si.tax_rate;
            """;

        var rows = await _uow.Connection.QueryAsync<TaxRateRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Revenue per active branch after refunds. Branches without sales still appear, with 0 sales
    /// and 0 revenue.
    /// </summary>
    public async Task<IReadOnlyList<BranchSalesRow>> GetBranchSalesSummaryAsync(DateTime startUtc, DateTime endUtc, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // NET: refunds yapılmış satışların iade düştükten sonraki parası (tam iade 0, kısmi iade kalan).
        var sql = $"""
            SELECT b.id                          AS BranchId,
                   b.name                        AS BranchName,
                   b.code                        AS BranchCode,
                   COUNT(DISTINCT s.id)          AS SalesCount,
                   COALESCE(SUM(sv.net), 0)      AS Revenue
            FROM branches b
            LEFT JOIN sales s ON s.branch_id = b.id
              AND {SalePeriod(cashSessionId)}
              AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
              AND s.tenant_id = @TenantId
            -- Bu özet iadeyi ayrı göstermez: ciro iade düşülmüş NET tutardır (tam iadeli satış 0, kısmi iadeli satış kalan tutar).
            LEFT JOIN LATERAL (
              SELECT COALESCE((SELECT SUM(p.amount) FROM payments p
                               WHERE p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId), 0)
                   - COALESCE((SELECT SUM(r.grand_total) FROM refunds r
                               WHERE r.original_sale_id = s.id AND r.is_deleted = false AND r.tenant_id = @TenantId), 0) AS net
            ) sv ON s.id IS NOT NULL
            WHERE b.is_active = true AND b.is_deleted = false
              AND b.tenant_id = @TenantId
            GROUP BY b.id, b.name, b.code
            ORDER BY Revenue DESC;
            """;

        // The sale conditions sit in the LEFT JOIN's ON clause, so they never remove a branch row.
        // The lateral block runs only when a sale matched (ON s.id IS NOT NULL), and COALESCE then
        // turns a branch with no sales into 0. Example: payments of 100 with refunds of 30 give
        // 70, and a fully refunded sale gives 0. Start and End are bound as given.
        var rows = await _uow.Connection.QueryAsync<BranchSalesRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Payment totals per method display name, windowed by payment time through PaymentPeriod.
    /// Every sale status except Voided is included, so payments on still-open sales count.
    /// </summary>
    public async Task<IReadOnlyList<PaymentMethodRow>> GetPaymentBreakdownAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // COALESCE(pm.name, p.method) groups payments by the configured method's name when one is
        // linked, and by the raw method code otherwise. Two methods sharing a name merge into one
        // row.
        var sql = $"""
            SELECT COALESCE(pm.name, p.method) AS Method,
                   COALESCE(SUM(p.amount), 0)  AS Amount,
                   COUNT(*)                    AS Count
            FROM payments p
            LEFT JOIN payment_methods pm ON pm.id = p.payment_method_id AND pm.tenant_id = @TenantId
            JOIN sales s ON s.id = p.sale_id
            WHERE {PaymentPeriod(cashSessionId)}
              AND s.status <> 'Voided' AND s.is_deleted = false AND p.is_deleted = false
              AND s.tenant_id = @TenantId AND p.tenant_id = @TenantId
              {BranchFilter}
            GROUP BY COALESCE(pm.name, p.method)
            ORDER BY Amount DESC;
            """;

        var rows = await _uow.Connection.QueryAsync<PaymentMethodRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Sales revenue per cashier, with refunds attributed to the cashier who issued them.
    /// </summary>
    public async Task<IReadOnlyList<CashierPerfRow>> GetCashierPerformanceAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // The refund subquery is correlated on the grouped cashier_id. It uses the same window or
        // shift scope but has no branch condition, so a cashier's refunds are not branch-filtered
        // even when the sales are. Revenue is gross payments. Missing users show as 'Bilinmeyen'.
        var sql = $"""
            SELECT s.cashier_id                                   AS CashierId,
                   COALESCE(u.full_name, 'Bilinmeyen')            AS Name,
                   COUNT(DISTINCT s.id)                           AS SalesCount,
                   COALESCE(SUM(p.amount), 0)                     AS Revenue,
                   COALESCE((SELECT SUM(r.grand_total) FROM refunds r
                             WHERE r.cashier_id = s.cashier_id
                               AND {CashierRefundPeriod(cashSessionId)}
                               AND r.is_deleted = false
                               AND r.tenant_id = @TenantId), 0)   AS RefundAmount
            FROM sales s
            LEFT JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = s.cashier_id AND u.tenant_id = @TenantId
            WHERE {SalePeriod(cashSessionId)}
              AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
              AND s.tenant_id = @TenantId
              {BranchFilter}
            GROUP BY s.cashier_id, u.full_name
            ORDER BY Revenue DESC;
            """;

        var rows = await _uow.Connection.QueryAsync<CashierPerfRow>(
            new CommandDefinition(sql, new { Start = startUtc, End = endUtc, BranchId = branchId, CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Stock levels at or below their reorder level, ordered by product name. A level of 0 or less
    /// excludes a product from the check. Example: reorder level 5 with quantity 5 is listed, while
    /// quantity 6 is not.
    /// </summary>
    public async Task<IReadOnlyList<LowStockRow>> GetLowStockAsync(Guid? branchId = null, CancellationToken ct = default)
    {
        // This predicate must stay identical to the one in CountLowStockAsync so that the count
        // matches the list.
        const string sql = """
            SELECT sl.product_id AS ProductId, p.name AS ProductName,
                   sl.quantity AS Quantity, sl.reorder_level AS ReorderLevel
            FROM stock_levels sl
            JOIN products p ON p.id = sl.product_id AND p.is_deleted = false
            WHERE sl.is_deleted = false AND sl.reorder_level > 0
              AND sl.quantity <= sl.reorder_level
              AND (@BranchId IS NULL OR sl.branch_id = @BranchId)
              AND sl.tenant_id = @TenantId AND p.tenant_id = @TenantId
            ORDER BY p.name;
            """;

        var rows = await _uow.Connection.QueryAsync<LowStockRow>(
            new CommandDefinition(sql, new { BranchId = branchId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Lists sessions opened inside the window (not merely overlapping it), optionally for one
    /// branch and one cashier, with per-session totals from lateral subqueries.
    /// </summary>
    public async Task<IReadOnlyList<ShiftListRow>> ListShiftsAsync(DateTime startUtc, DateTime endUtc, Guid? branchId = null, Guid? cashierId = null, CancellationToken ct = default)
    {
        // The agg block joins payments through ShiftScopeSql.Payment for the session, so
        // GrossSales and the method splits use the same scope as the shift report. The refund and
        // cash-out blocks split Out movements with the same fallback on reasons starting with
        // 'İade ' as GetShiftAggregateAsync; keep the two in step. DrawerAdjustment is returned
        // separately and not folded into any other column. Ordering by opened time and then id
        // keeps ties stable.
        var sql = $"""
            SELECT cs.id                                   AS Id,
                   cs.cashier_id                           AS CashierId,
                   COALESCE(u.full_name, 'Bilinmeyen')     AS CashierName,
                   cs.terminal_id                          AS TerminalId,
                   COALESCE(t.code, '')                    AS TerminalCode,
                   cs.opened_at_utc                        AS OpenedAtUtc,
                   cs.closed_at_utc                        AS ClosedAtUtc,
                   cs.opening_cash                         AS OpeningCash,
                   cs.expected_cash                        AS ExpectedCash,
                   cs.closing_cash_counted                 AS ClosingCashCounted,
                   cs.variance                             AS Variance,
                   cs.auto_closed                          AS AutoClosed,
                   cs.counted_later_at_utc                 AS CountedLaterAtUtc,
                   COALESCE(agg.sales_count, 0)            AS SalesCount,
                   COALESCE(agg.total, 0)                  AS GrossSales,
                   COALESCE(agg.cash, 0)                   AS CashAmount,
                   COALESCE(agg.card, 0)                   AS CardAmount,
                   COALESCE(agg.credit, 0)                 AS CreditAmount,
                   COALESCE(agg.other, 0)                  AS OtherAmount,
                   COALESCE(rf.amount, 0)                  AS RefundAmount,
                   COALESCE(cr.amount, 0)                  AS CashRefundAmount,
                   COALESCE(ci.amount, 0)                  AS CashInAmount,
                   COALESCE(co.amount, 0)                  AS CashOutAmount,
                   {DrawerAdjustmentSql.Total("cs.id")}     AS DrawerAdjustment
            FROM cash_sessions cs
            LEFT JOIN users u ON u.id = cs.cashier_id AND u.tenant_id = @TenantId
            LEFT JOIN terminals t ON t.id = cs.terminal_id AND t.tenant_id = @TenantId
            LEFT JOIN LATERAL (
                SELECT COUNT(DISTINCT s.id) FILTER (WHERE s.status IN ('Paid', 'Refunded'))      AS sales_count,
                       SUM(p.amount)                                                             AS total,
                       SUM(p.amount) FILTER (WHERE p.method = 'Cash')                            AS cash,
                       SUM(p.amount) FILTER (WHERE p.method = 'Card')                            AS card,
                       SUM(p.amount) FILTER (WHERE p.method = 'OnAccount')                       AS credit,
                       SUM(p.amount) FILTER (WHERE p.method NOT IN ('Cash', 'Card', 'OnAccount')) AS other
                FROM sales s
                JOIN payments p ON p.sale_id = s.id
                  AND p.is_deleted = false
                  AND p.tenant_id = @TenantId
                  AND {ShiftScopeSql.Payment("cs.id")}
                WHERE s.is_deleted = false
                  AND s.tenant_id = @TenantId
            ) agg ON true
            LEFT JOIN LATERAL (
                SELECT SUM(r.grand_total) AS amount
                FROM refunds r
                WHERE {ShiftScopeSql.Refund("cs.id")}
                  AND r.is_deleted = false AND r.tenant_id = @TenantId
            ) rf ON true
            LEFT JOIN LATERAL (
                SELECT SUM(cm.amount) AS amount
                FROM cash_movements cm
                WHERE cm.cash_session_id = cs.id
                  AND cm.type = 'Out'
                  AND COALESCE(cm.category, CASE WHEN cm.reason LIKE 'İade %' THEN 'Refund' ELSE 'Other' END) = 'Refund'
                  AND cm.is_deleted = false
                  AND cm.tenant_id = @TenantId
            ) cr ON true
            LEFT JOIN LATERAL (
                SELECT SUM(cm.amount) AS amount
                FROM cash_movements cm
                WHERE cm.cash_session_id = cs.id AND cm.type = 'In'
                  AND cm.is_deleted = false AND cm.tenant_id = @TenantId
            ) ci ON true
            LEFT JOIN LATERAL (
                SELECT SUM(cm.amount) AS amount
                FROM cash_movements cm
                WHERE cm.cash_session_id = cs.id AND cm.type = 'Out'
                  AND COALESCE(cm.category, CASE WHEN cm.reason LIKE 'İade %' THEN 'Refund' ELSE 'Other' END) <> 'Refund'
                  AND cm.is_deleted = false AND cm.tenant_id = @TenantId
            ) co ON true
            WHERE cs.opened_at_utc >= @Start AND cs.opened_at_utc < @End
              AND cs.is_deleted = false
              AND cs.tenant_id = @TenantId
              AND (@BranchId IS NULL OR cs.branch_id = @BranchId)
              AND (@CashierId IS NULL OR cs.cashier_id = @CashierId)
            ORDER BY cs.opened_at_utc, cs.id;
            """;

        var rows = await _uow.Connection.QueryAsync<ShiftListRow>(
            new CommandDefinition(sql, new { Start = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), End = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), BranchId = branchId, CashierId = cashierId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Returns the number of rows GetLowStockAsync would list for the same branch.
    /// </summary>
    public async Task<int> CountLowStockAsync(Guid? branchId = null, CancellationToken ct = default)
    {
        // The ::int cast makes PostgreSQL return an integer instead of COUNT's bigint, matching
        // the int requested from ExecuteScalarAsync.
        const string sql = """
            SELECT COUNT(*)::int
            FROM stock_levels sl
            JOIN products p ON p.id = sl.product_id AND p.is_deleted = false
            WHERE sl.is_deleted = false AND sl.reorder_level > 0
              AND sl.quantity <= sl.reorder_level
              AND (@BranchId IS NULL OR sl.branch_id = @BranchId)
              AND sl.tenant_id = @TenantId AND p.tenant_id = @TenantId;
            """;

        return await _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { BranchId = branchId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }
}
