/*
 * Produces and checks per-branch accounting summaries and builds cross-branch balance views on the
 * local PostgreSQL database through Dapper. A summary gives a count and a total for each named
 * group (sales by status, payments by method, refunds, cash movements by type, stock by product,
 * and party payments and adjustments), plus the outbox backlog and the quarantined inbox count.
 * The publish path stores one summary per business day and queues it in the outbox. The reconcile
 * path rebuilds each stored day from local data, compares the two sets and records the run. The
 * consolidation queries split customer or supplier balances and loyalty points by owning branch.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Dapper;

namespace Pellenex.Persistence.Sync;

/// <summary>Muhasebe tutabilirliği: şube özeti ad/tutar/adet, yayım, uzlaşma, merkez konsolidasyonu.</summary>
internal sealed class SyncReconciliationStore : ISyncReconciliationStore
{
    /// <summary>
    /// Used only to format amounts with N2 in difference messages, so they use Turkish separators
    /// (for example "1.234,50").
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// The same web-default options write summaries in PublishDailySummariesAsync and read them
    /// back in ReconcileAsync, so the property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly INpgsqlConnectionFactory _factory;
    /// <summary>
    /// Supplies the TenantId that every summary, balance and run query filters or stamps on.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Read only for the generated, updated and run timestamps.
    /// </summary>
    private readonly IClock _clock;

    public SyncReconciliationStore(INpgsqlConnectionFactory factory, ITenantContext tenant, IClock clock)
    {
        _factory = factory;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Public entry point that opens its own connection and runs the summary without a transaction.
    /// </summary>
    public async Task<SyncSummary> BuildSummaryAsync(Guid branchId, DateOnly from, DateOnly to,
        Guid? localBranchId, CancellationToken ct = default)
    {
        var conn = _factory.CreateLocal();
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return await BuildSummaryAsync(conn, null, branchId, from, to, localBranchId, ct).ConfigureAwait(false);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Shared by the public summary, the daily publish and reconcile, which pass their transaction
    /// so every read sees that transaction's snapshot.
    /// </summary>
    private async Task<SyncSummary> BuildSummaryAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction? tx,
        Guid branchId, DateOnly from, DateOnly to, Guid? localBranchId, CancellationToken ct)
    {
        if (from > to) throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        // Sets the branch that owns records with no sync_aggregate_origins row: the caller's
        // branch when given, otherwise the tenant's default branch. Such records count toward @B
        // only when @B equals this value.
        var center = localBranchId ?? await DefaultBranchAsync(conn, tx, ct).ConfigureAwait(false);
        var tenant = _tenant.TenantId;
        var fromTs = from.ToDateTime(TimeOnly.MinValue);
        // The upper bound is midnight after the last day and is used with <, so a single-day call
        // for day D covers D 00:00 up to but not including D+1 00:00.
        var toTs = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // Ad + tutar + adet: satışlar (durum), ödemeler (yöntem), iadeler, kasa hareketleri (tür),
        // stok hareketleri (ürün), müşteri/tedarikçi tahsilat ve düzeltmeleri.
        const string sql = """
            SELECT 'sales:' || s.status AS Key, 'Satış (' || s.status || ')' AS Label, COUNT(*) AS Count, COALESCE(SUM(s.grand_total), 0) AS Amount
            FROM sales s
            WHERE s.tenant_id = @T AND s.branch_id = @B AND s.is_deleted = false AND s.opened_at_utc >= @From AND s.opened_at_utc < @To
            GROUP BY s.status
            UNION ALL
            SELECT 'payments:' || p.method, 'Ödeme (' || p.method || ')', COUNT(*), COALESCE(SUM(p.amount), 0)
            FROM payments p JOIN sales s ON s.id = p.sale_id
            WHERE p.tenant_id = @T AND s.branch_id = @B AND p.is_deleted = false AND p.received_at_utc >= @From AND p.received_at_utc < @To
            GROUP BY p.method
            UNION ALL
            SELECT 'refunds', 'İade', COUNT(*), COALESCE(SUM(r.grand_total), 0)
            FROM refunds r JOIN sales s ON s.id = r.original_sale_id
            WHERE r.tenant_id = @T AND s.branch_id = @B AND r.is_deleted = false AND r.issued_at_utc >= @From AND r.issued_at_utc < @To
            HAVING COUNT(*) > 0
            UNION ALL
            SELECT 'cash_movements:' || m.type, 'Kasa hareketi (' || m.type || ')', COUNT(*), COALESCE(SUM(m.amount), 0)
            FROM cash_movements m
            WHERE m.tenant_id = @T AND m.branch_id = @B AND m.is_deleted = false AND m.occurred_at_utc >= @From AND m.occurred_at_utc < @To
            GROUP BY m.type
            UNION ALL
            SELECT 'stock:' || m.product_id::text, 'Stok hareketi (' || COALESCE(pr.name, m.product_id::text) || ')', COUNT(*), COALESCE(SUM(m.quantity), 0)
            FROM stock_movements m LEFT JOIN products pr ON pr.id = m.product_id
            WHERE m.tenant_id = @T AND m.branch_id = @B AND m.is_deleted = false AND m.occurred_at_utc >= @From AND m.occurred_at_utc < @To
            GROUP BY m.product_id, pr.name
            UNION ALL
            SELECT 'customer_payments', 'Müşteri tahsilatı', COUNT(*), COALESCE(SUM(x.amount), 0)
            FROM customer_payments x
            LEFT JOIN sync_aggregate_origins o ON o.aggregate_type = 'customer_payments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND COALESCE(o.owner_branch_id, @L) = @B AND x.is_deleted = false
              AND x.paid_at_utc >= @From AND x.paid_at_utc < @To
            HAVING COUNT(*) > 0
            UNION ALL
            SELECT 'customer_adjustments', 'Müşteri bakiye düzeltmesi', COUNT(*), COALESCE(SUM(x.amount), 0)
            FROM customer_balance_adjustments x
            LEFT JOIN sync_aggregate_origins o ON o.aggregate_type = 'customer_balance_adjustments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND COALESCE(o.owner_branch_id, @L) = @B AND x.is_deleted = false
              AND x.created_at_utc >= @From AND x.created_at_utc < @To
            HAVING COUNT(*) > 0
            UNION ALL
            SELECT 'supplier_payments', 'Tedarikçi ödemesi', COUNT(*), COALESCE(SUM(x.amount), 0)
            FROM supplier_payments x
            LEFT JOIN sync_aggregate_origins o ON o.aggregate_type = 'supplier_payments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND COALESCE(o.owner_branch_id, @L) = @B AND x.is_deleted = false
              AND x.paid_at_utc >= @From AND x.paid_at_utc < @To
            HAVING COUNT(*) > 0;
            """;
        // Dapper maps the rows onto SummaryRow by the column aliases set in the first SELECT of
        // the union.
        var rows = await conn.QueryAsync<SummaryRow>(new CommandDefinition(sql, new
        {
            T = tenant, B = branchId, L = center, From = fromTs, To = toTs,
        }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
        // Lines are sorted by key with an ordinal comparison, so the same data always yields the
        // same line order in the stored JSON. Groups with no rows produce no line, because the
        // grouped queries return nothing and the ungrouped ones are cut by HAVING COUNT(*) > 0.
        var lines = rows.Select(r => new SyncSummaryLine(r.Key, r.Label, r.Count, r.Amount))
            .OrderBy(l => l.Key, StringComparer.Ordinal).ToList();

        // Counts pending outbox messages whose aggregate type is one the sync policy uploads and
        // that belong to this branch or to no branch. The date range does not limit it.
        const string backlogSql = """
            SELECT COUNT(*)::int FROM outbox_messages
            WHERE sync_state = 'pending' AND aggregate_type = ANY(@Upload)
              AND (branch_id IS NULL OR branch_id = @B);
            """;
        var backlog = await conn.ExecuteScalarAsync<int>(new CommandDefinition(backlogSql,
            new { B = branchId, Upload = SyncDirectionPolicy.UploadAggregates.ToArray() }, transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // Any inbox status other than pending, applied or stale counts as quarantined, with no
        // date limit.
        const string quarantineSql = """
            SELECT COUNT(*)::int FROM inbox_messages
            WHERE branch_id = @B AND status NOT IN ('pending', 'applied', 'stale');
            """;
        var quarantine = await conn.ExecuteScalarAsync<int>(new CommandDefinition(quarantineSql,
            new { B = branchId }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

        return new SyncSummary(branchId, from, to, lines, backlog, quarantine);
    }

    /// <summary>
    /// Picks the branch flagged as default first, otherwise the oldest live branch. Returns
    /// Guid.Empty when the tenant has no live branch.
    /// </summary>
    private async Task<Guid> DefaultBranchAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction? tx, CancellationToken ct)
    {
        const string sql = """
            SELECT id FROM branches WHERE tenant_id = @T AND is_deleted = false ORDER BY is_default DESC, created_at_utc LIMIT 1;
            """;
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new { T = _tenant.TenantId },
            transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
        return id ?? Guid.Empty;
    }

    /// <summary>
    /// Runs every day of the range in one RepeatableRead transaction. If any day fails, the
    /// transaction is disposed without a commit, so none of the days is kept. Returns the number of
    /// days written, which is to − from + 1 (a three-day range returns 3).
    /// </summary>
    public async Task<int> PublishDailySummariesAsync(Guid branchId, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        if (from > to) throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        var conn = _factory.CreateLocal();
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
            try
            {
                var now = _clock.UtcNow;
                var written = 0;
                for (var day = from; day <= to; day = day.AddDays(1))
                {
                    // Passes the branch itself as the owner of records without an origin row, so
                    // those records count toward the branch's own summary.
                    var summary = await BuildSummaryAsync(conn, tx, branchId, day, day, branchId, ct).ConfigureAwait(false);
                    // The id depends only on the branch and the day, so republishing a day hits ON
                    // CONFLICT and overwrites the same row instead of adding a second one.
                    var recordId = DailySummaryId(branchId, day);

                    // Both statements run as one command. The outbox payload is taken with
                    // to_jsonb from the row after the upsert, so it carries the stored values. A
                    // new MsgId each time means every republish queues another message.
                    const string upsert = """
                        INSERT INTO sync_branch_summaries
                            (id, tenant_id, branch_id, business_date, summary_json, generated_at_utc, created_at_utc, updated_at_utc, is_deleted)
                        VALUES (@Id, @T, @B, @Day, @Json::jsonb, @Now, @Now, @Now, false)
                        ON CONFLICT (id) DO UPDATE SET summary_json = EXCLUDED.summary_json, generated_at_utc = EXCLUDED.generated_at_utc,
                            updated_at_utc = EXCLUDED.updated_at_utc;

                        INSERT INTO outbox_messages (id, tenant_id, branch_id, aggregate_type, aggregate_id, operation, payload_json, occurred_at_utc, retry_count)
                        SELECT @MsgId, x.tenant_id, x.branch_id, 'sync_branch_summaries', x.id, 'upsert', to_jsonb(x), @Now, 0
                        FROM sync_branch_summaries x WHERE x.id = @Id;
                        """;
                    await conn.ExecuteAsync(new CommandDefinition(upsert, new
                    {
                        Id = recordId,
                        T = _tenant.TenantId,
                        B = branchId,
                        Day = day.ToDateTime(TimeOnly.MinValue),
                        Json = JsonSerializer.Serialize(summary, Json),
                        Now = now,
                        MsgId = Guid.NewGuid(),
                    }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
                    written++;
                }
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return written;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>Şube+tarih başına tek (yeniden üretilebilir) kayıt.</summary>
    private static Guid DailySummaryId(Guid branchId, DateOnly day)
    {
        // Hashes "sync-summary|<branch id without dashes>|<yyyy-MM-dd>" with MD5. The 16-byte
        // digest becomes the Guid, so the same inputs always give the same id.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"sync-summary|{branchId:N}|{day:yyyy-MM-dd}")));
    }

    /// <summary>
    /// Compares the stored summaries for each day with summaries rebuilt now from local tables,
    /// inside one RepeatableRead transaction. It then writes the report as a
    /// sync_reconciliation_runs row in that same transaction and returns it.
    /// </summary>
    public async Task<SyncReconciliationReport> ReconcileAsync(Guid branchId, DateOnly from, DateOnly to,
        Guid? runBy, CancellationToken ct = default)
    {
        if (from > to) throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        var conn = _factory.CreateLocal();
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
            try
            {
                const string storedSql = """
                    SELECT business_date, summary_json::text FROM sync_branch_summaries
                    WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false AND business_date BETWEEN @From AND @To;
                    """;
                // Stored summaries are keyed by business date. ToDictionary throws if two live
                // rows for this branch share a date.
                var stored = (await conn.QueryAsync<(DateOnly Day, string Json)>(new CommandDefinition(storedSql, new
                {
                    T = _tenant.TenantId,
                    B = branchId,
                    From = from.ToDateTime(TimeOnly.MinValue),
                    To = to.ToDateTime(TimeOnly.MinValue),
                }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false))
                    .ToDictionary(r => r.Day,
                        r => JsonSerializer.Deserialize<SyncSummary>(r.Json, Json)!);

                var missing = new List<DateOnly>();
                var branchLines = new Dictionary<string, SyncSummaryLine>(StringComparer.Ordinal);
                var centerLines = new Dictionary<string, SyncSummaryLine>(StringComparer.Ordinal);
                var backlog = 0;
                var quarantine = 0;
                // Days with no stored summary go only to the missing list. Neither side counts
                // them, so a missing day never produces a difference.
                for (var day = from; day <= to; day = day.AddDays(1))
                {
                    if (!stored.TryGetValue(day, out var branchDay)) { missing.Add(day); continue; }
                    // Passes null as the owner, so records without an origin row are attributed to
                    // the default branch in the rebuilt summary.
                    var centerDay = await BuildSummaryAsync(conn, tx, branchId, day, day, null, ct).ConfigureAwait(false);
                    Accumulate(branchLines, branchDay.Lines);
                    Accumulate(centerLines, centerDay.Lines);
                    // Both values are overwritten on each compared day, so the report keeps the
                    // backlog stored with the last such day and the quarantine count rebuilt for
                    // that day.
                    backlog = branchDay.OutboxBacklog;
                    quarantine = centerDay.QuarantineCount;
                }

                // With no stored day the loop never sets quarantine, so it is queried directly.
                // The backlog then stays 0.
                if (stored.Count == 0)
                {
                    const string q = """
                        SELECT COUNT(*)::int FROM inbox_messages WHERE branch_id = @B AND status NOT IN ('pending', 'applied', 'stale');
                        """;
                    quarantine = await conn.ExecuteScalarAsync<int>(new CommandDefinition(q, new { B = branchId },
                        transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
                }

                var differences = new List<SyncReconciliationDifference>();
                // Takes the union of keys from both sides, in ordinal order. A key missing on one
                // side counts there as 0 records and 0 amount, so a group present only in the
                // center still shows up.
                foreach (var key in branchLines.Keys.Union(centerLines.Keys).OrderBy(k => k, StringComparer.Ordinal))
                {
                    branchLines.TryGetValue(key, out var b);
                    centerLines.TryGetValue(key, out var c);
                    var countB = b?.Count ?? 0L;
                    var amountB = b?.Amount ?? 0;
                    var countC = c?.Count ?? 0L;
                    var amountC = c?.Amount ?? 0;
                    if (countB != countC || amountB != amountC)
                    {
                        // Stock lines sum quantities rather than money, so the message calls the
                        // value "miktar". For example, a branch with 5 records / 100 and a center
                        // with 4 / 80 yields "... şubede 5 kayıt / tutar 100,00, merkezde 4 kayıt
                        // / tutar 80,00 (fark 1 kayıt / 20,00).".
                        var label = b?.Label ?? c!.Label;
                        var unit = key.StartsWith("stock:", StringComparison.Ordinal) ? "miktar" : "tutar";
                        differences.Add(new SyncReconciliationDifference(key,
                            $"{label}: şubede {countB} kayıt / {unit} {amountB.ToString("N2", Tr)}, " +
                            $"merkezde {countC} kayıt / {unit} {amountC.ToString("N2", Tr)} " +
                            $"(fark {countB - countC} kayıt / {(amountB - amountC).ToString("N2", Tr)}).",
                            countB, amountB, countC, amountC));
                    }
                }

                // Any difference outranks missing days, and "Match" is returned only when there
                // are neither.
                var status = differences.Count > 0 ? "Difference"
                    : missing.Count > 0 ? "MissingSummary" : "Match";
                var report = new SyncReconciliationReport(Guid.NewGuid(), branchId, from, to, status,
                    differences, missing, backlog, quarantine);

                const string insertRun = """
                    INSERT INTO sync_reconciliation_runs
                        (id, tenant_id, branch_id, from_date, to_date, status, difference_count, report_json, run_at_utc, run_by)
                    VALUES (@Id, @T, @B, @From, @To, @Status, @N, @Json::jsonb, @Now, @By);
                    """;
                await conn.ExecuteAsync(new CommandDefinition(insertRun, new
                {
                    Id = report.RunId,
                    T = _tenant.TenantId,
                    B = branchId,
                    From = from.ToDateTime(TimeOnly.MinValue),
                    To = to.ToDateTime(TimeOnly.MinValue),
                    Status = status,
                    N = differences.Count,
                    Json = JsonSerializer.Serialize(report, Json),
                    Now = _clock.UtcNow,
                    By = runBy,
                }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

                await tx.CommitAsync(ct).ConfigureAwait(false);
                return report;
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Adds count and amount into an existing entry with the same key and keeps that entry's label.
    /// A new key stores the line as it is.
    /// </summary>
    private static void Accumulate(Dictionary<string, SyncSummaryLine> into, IEnumerable<SyncSummaryLine> lines)
    {
        foreach (var l in lines)
        {
            into[l.Key] = into.TryGetValue(l.Key, out var e)
                ? e with { Count = e.Count + l.Count, Amount = e.Amount + l.Amount }
                : l;
        }
    }

    /// <summary>
    /// Accepts "Customer" or "Supplier" in any letter case and throws for anything else. Per party
    /// it returns one row for each branch and one center row, with a total that adds every row, the
    /// center row included. For example, center 50 and branch A 30 give 80.
    /// </summary>
    public async Task<IReadOnlyList<ConsolidatedPartyBalance>> GetConsolidatedBalancesAsync(string partyType,
        CancellationToken ct = default)
    {
        var isCustomer = string.Equals(partyType, "Customer", StringComparison.OrdinalIgnoreCase);
        if (!isCustomer && !string.Equals(partyType, "Supplier", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Cari türü Customer veya Supplier olmalı.");

        // Customer movements: on-account sale payments raise the balance, customer payments lower
        // it, and balance adjustments add their signed amount. The inner join to
        // sync_aggregate_origins leaves out records with no origin row.
        const string customerMovements = """
            SELECT s.customer_id AS party_id, o.owner_branch_id AS branch_id, p.amount AS amt
            FROM payments p JOIN sales s ON s.id = p.sale_id
            JOIN sync_aggregate_origins o ON o.aggregate_type = 'sales' AND o.aggregate_id = s.id
            WHERE p.tenant_id = @T AND p.method = 'OnAccount' AND p.is_deleted = false AND s.is_deleted = false AND s.customer_id IS NOT NULL
            UNION ALL
            SELECT x.customer_id, o.owner_branch_id, -x.amount
            FROM customer_payments x JOIN sync_aggregate_origins o ON o.aggregate_type = 'customer_payments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND x.is_deleted = false
            UNION ALL
            SELECT x.customer_id, o.owner_branch_id, x.amount
            FROM customer_balance_adjustments x JOIN sync_aggregate_origins o ON o.aggregate_type = 'customer_balance_adjustments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND x.is_deleted = false
            """;
        // Supplier movements: on-account purchase invoices raise the balance and supplier payments
        // lower it. Again only records that have an origin row are included.
        const string supplierMovements = """
            SELECT x.supplier_id AS party_id, o.owner_branch_id AS branch_id, x.grand_total AS amt
            FROM purchase_invoices x JOIN sync_aggregate_origins o ON o.aggregate_type = 'purchase_invoices' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND x.is_deleted = false AND x.is_on_account = true AND x.supplier_id IS NOT NULL
            UNION ALL
            SELECT x.supplier_id, o.owner_branch_id, -x.amount
            FROM supplier_payments x JOIN sync_aggregate_origins o ON o.aggregate_type = 'supplier_payments' AND o.aggregate_id = x.id
            WHERE x.tenant_id = @T AND x.is_deleted = false
            """;
        var movements = isCustomer ? customerMovements : supplierMovements;
        var partyTable = isCustomer ? "customers" : "suppliers";
        var idColumn = isCustomer ? "customer_id" : "supplier_id";
        var typeValue = isCustomer ? "Customer" : "Supplier";

        // Taban (senkronlanmış eski borç/alacak) + şube hareketleri. Merkez satırı cari kartın kendi bakiyesi.
        var sql = $"""
            WITH mv AS ({movements}),
            base AS (
                SELECT DISTINCT ON (branch_id, {idColumn}) branch_id, {idColumn} AS party_id, amount - ledger_net AS opening
                FROM party_balance_baselines
                WHERE tenant_id = @T AND party_type = '{typeValue}' AND is_deleted = false
                ORDER BY branch_id, {idColumn}, as_of_seq DESC, created_at_utc DESC
            ),
            branch_rows AS (
                SELECT party_id, branch_id, SUM(opening) AS opening, 0::numeric AS moves FROM base GROUP BY party_id, branch_id
                UNION ALL
                SELECT party_id, branch_id, 0::numeric, SUM(amt) FROM mv GROUP BY party_id, branch_id
            )
            SELECT r.party_id AS PartyId, pt.name AS PartyName, r.branch_id AS BranchId, COALESCE(b.name, r.branch_id::text) AS BranchName,
                   SUM(r.opening + r.moves) AS Balance, false AS IsCenter
            FROM branch_rows r
            JOIN {partyTable} pt ON pt.id = r.party_id
            LEFT JOIN branches b ON b.id = r.branch_id
            GROUP BY r.party_id, pt.name, r.branch_id, b.name
            UNION ALL
            SELECT pt.id, pt.name, @Center, COALESCE((SELECT name FROM branches WHERE id = @Center), 'Merkez'), pt.balance, true
            FROM {partyTable} pt
            WHERE pt.tenant_id = @T AND pt.is_deleted = false AND pt.balance <> 0;
            """;
        var conn = _factory.CreateLocal();
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // The default branch supplies the id and, through the branches table or the "Merkez"
            // fallback, the name of the center row.
            var center = await DefaultBranchAsync(conn, null, ct).ConfigureAwait(false);
            var rows = await conn.QueryAsync<BalanceRow>(new CommandDefinition(sql,
                new { T = _tenant.TenantId, Center = center }, cancellationToken: ct)).ConfigureAwait(false);
            // Rows are grouped per party. The center row comes first, then branches by ordinal
            // name, and parties are sorted by name.
            return rows.GroupBy(r => (r.PartyId, r.PartyName)).Select(g =>
            {
                var branches = g.Select(r => new BranchPartyBalance(r.BranchId, r.BranchName, r.Balance, r.IsCenter))
                    .OrderByDescending(x => x.IsCenter).ThenBy(x => x.BranchName, StringComparer.Ordinal).ToList();
                return new ConsolidatedPartyBalance(g.Key.PartyId, g.Key.PartyName, branches,
                    branches.Sum(x => x.Balance));
            }).OrderBy(x => x.PartyName, StringComparer.Ordinal).ToList();
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Sums loyalty points per customer and owning branch. Ledger rows with no origin row are
    /// attributed to the default branch and flagged as center. Because the grouping uses the raw
    /// owner column, such rows stay separate from rows whose origin explicitly names the default
    /// branch.
    /// </summary>
    public async Task<IReadOnlyList<ConsolidatedLoyaltyBalance>> GetConsolidatedLoyaltyAsync(
        CancellationToken ct = default)
    {
        const string sql = """
            SELECT l.customer_id AS CustomerId, c.name AS CustomerName,
                   COALESCE(o.owner_branch_id, @Center) AS BranchId,
                   COALESCE(b.name, CASE WHEN o.owner_branch_id IS NULL THEN 'Merkez' ELSE o.owner_branch_id::text END) AS BranchName,
                   SUM(l.points)::bigint AS Points,
                   (o.owner_branch_id IS NULL) AS IsCenter
            FROM loyalty_ledger l
            JOIN customers c ON c.id = l.customer_id
            LEFT JOIN sync_aggregate_origins o ON o.aggregate_type = 'loyalty_ledger' AND o.aggregate_id = l.id
            LEFT JOIN branches b ON b.id = COALESCE(o.owner_branch_id, @Center)
            WHERE l.tenant_id = @T AND l.is_deleted = false
            GROUP BY l.customer_id, c.name, o.owner_branch_id, b.name;
            """;
        var conn = _factory.CreateLocal();
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var center = await DefaultBranchAsync(conn, null, ct).ConfigureAwait(false);
            var rows = await conn.QueryAsync<LoyaltyRow>(new CommandDefinition(sql,
                new { T = _tenant.TenantId, Center = center }, cancellationToken: ct)).ConfigureAwait(false);
            // Grouping, ordering and totals follow the same pattern as the party balances: center
            // first, then branch names, customers by name, and the total summing every row.
            return rows.GroupBy(r => (r.CustomerId, r.CustomerName)).Select(g =>
            {
                var branches = g.Select(r => new BranchLoyaltyBalance(r.BranchId, r.BranchName, r.Points, r.IsCenter))
                    .OrderByDescending(x => x.IsCenter).ThenBy(x => x.BranchName, StringComparer.Ordinal).ToList();
                return new ConsolidatedLoyaltyBalance(g.Key.CustomerId, g.Key.CustomerName, branches,
                    branches.Sum(x => x.Points));
            }).OrderBy(x => x.CustomerName, StringComparer.Ordinal).ToList();
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Dapper fills this by the aliases Key, Label, Count and Amount. Count is long because
    /// COUNT(*) returns bigint, and Amount holds a money total or, for stock keys, a quantity
    /// total.
    /// </summary>
    private sealed class SummaryRow
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public long Count { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Filled by the aliases of the balance query. Every row has a BranchId, which is the default
    /// branch id on the center row.
    /// </summary>
    private sealed class BalanceRow
    {
        public Guid PartyId { get; set; }
        public string PartyName { get; set; } = "";
        public Guid BranchId { get; set; }
        public string BranchName { get; set; } = "";
        public decimal Balance { get; set; }
        public bool IsCenter { get; set; }
    }

    /// <summary>
    /// Points is long to match the ::bigint cast on the summed points.
    /// </summary>
    private sealed class LoyaltyRow
    {
        public Guid CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public Guid BranchId { get; set; }
        public string BranchName { get; set; } = "";
        public long Points { get; set; }
        public bool IsCenter { get; set; }
    }
}
